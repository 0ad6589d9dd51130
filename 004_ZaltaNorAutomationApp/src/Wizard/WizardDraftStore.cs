using ZaltaNor.Automation.App.Services;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.App.Wizard;

/// <summary>
/// Unfinished profiles put aside from the wizard, one file per profile Id in their own folder. A draft
/// is not checked when saved, and the service never sees this folder.
/// </summary>
public sealed class WizardDraftStore
{
    private readonly ProfileStore _files;

    public WizardDraftStore(string directory)
    {
        _files = new ProfileStore(directory);
    }

    /// <summary>Every readable draft; a missing folder means none, a broken file is skipped.</summary>
    public Task<IReadOnlyList<AutomationProfile>> LoadAllAsync() => _files.LoadAllAsync();

    public async Task SaveAsync(AutomationProfile profile)
    {
        Directory.CreateDirectory(_files.Directory);
        await ProfileTransfer.ExportAsync(profile, _files.PathFor(profile.Id)).ConfigureAwait(false);
    }

    /// <summary>Removes the draft; a profile that never was one has nothing to remove.</summary>
    public void Delete(string id)
    {
        string path = _files.PathFor(id);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
