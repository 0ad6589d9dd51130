using System.Text.Json;
using System.Text.Json.Serialization;
using ZaltaNor.Automation.Core.Localization;

namespace ZaltaNor.Automation.Core.Profiles;

/// <summary>
/// The profiles of one folder, one JSON file each, named after the profile's Id
/// (<c>{Id}.json</c>); enums are written by name.
/// </summary>
public sealed class ProfileStore
{
    /// <summary>The form of a profile file; the console's export and drafts write the same.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public ProfileStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory = directory;
    }

    /// <summary>The folder holding the profile files.</summary>
    public string Directory { get; }

    /// <summary>The file of the profile with this Id.</summary>
    public string PathFor(string id) => Path.Combine(Directory, id + ".json");

    /// <summary>
    /// Every profile of the folder, in file name order. A file that cannot be read is passed to
    /// <paramref name="onError"/> with its path and left out; the others still load.
    /// </summary>
    public async Task<IReadOnlyList<AutomationProfile>> LoadAllAsync(
        Action<string, Exception>? onError = null, CancellationToken cancellationToken = default)
    {
        var profiles = new List<AutomationProfile>();
        if (!System.IO.Directory.Exists(Directory))
        {
            return profiles;
        }

        foreach (var path in System.IO.Directory.GetFiles(Directory, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                profiles.Add(await LoadAsync(Path.GetFileNameWithoutExtension(path), cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                onError?.Invoke(path, ex);
            }
        }

        return profiles;
    }

    /// <summary>Reads one profile; its Id is the file name, which is what the service reloads by.</summary>
    public async Task<AutomationProfile> LoadAsync(string id, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var path = PathFor(id);
        await using var stream = File.OpenRead(path);
        var profile = await JsonSerializer.DeserializeAsync<AutomationProfile>(stream, Options, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException(CoreText.Format("Profiles_FileEmpty", path));
        profile.Id = id;
        return profile;
    }

    /// <summary>
    /// Checks the profile and writes it to <see cref="PathFor"/> its Id. The file is written
    /// beside and moved in, so a reader never sees half a profile.
    /// </summary>
    public async Task SaveAsync(AutomationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();

        System.IO.Directory.CreateDirectory(Directory);
        var path = PathFor(profile.Id);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, profile, Options, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporary, path, overwrite: true);
    }
}
