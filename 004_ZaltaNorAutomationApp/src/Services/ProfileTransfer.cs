using System.Text.Json;
using ZaltaNor.Automation.Core.Profiles;

namespace ZaltaNor.Automation.App.Services;

/// <summary>
/// Writes a profile to a file of the user's choice, in the form <see cref="ProfileStore"/> reads, so
/// the file can be dropped into another machine's profile folder.
/// </summary>
public static class ProfileTransfer
{
    /// <summary>The profile's name with the characters a file name cannot hold replaced.</summary>
    public static string SuggestedFileName(AutomationProfile profile)
    {
        string name = string.IsNullOrWhiteSpace(profile.Name) ? profile.Id : profile.Name.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        return name + ".json";
    }

    /// <summary>Writes the profile as it stands; nothing is checked, so an unfinished profile can be kept too.</summary>
    public static async Task ExportAsync(AutomationProfile profile, string path)
    {
        await using FileStream stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, profile, ProfileStore.Options).ConfigureAwait(false);
    }
}
