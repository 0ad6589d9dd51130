using System.Text.Json;

namespace ZaltaNor.Automation.App;

/// <summary>
/// Hands the service account and its password to the elevated copy of this program through a file in
/// the user's own temporary folder, so the password never appears on a command line. The caller
/// deletes the file once the elevated process has ended.
/// </summary>
public static class ServiceCredentialHandoff
{
    private sealed record Credential(string Account, string? Password);

    public static string Write(string account, string? password)
    {
        string path = Path.Combine(Path.GetTempPath(), "zaltanor-account-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Credential(ServiceIdentity.Normalize(account), password)));
        return path;
    }

    /// <summary>The account and password in the file, or null when the file is missing or unreadable.</summary>
    public static (string Account, string? Password)? Read(string? path)
    {
        try
        {
            Credential? credential = path is null ? null : JsonSerializer.Deserialize<Credential>(File.ReadAllText(path));
            return string.IsNullOrWhiteSpace(credential?.Account) ? null : (credential.Account, credential.Password);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Removes the file; a null path (nothing was written) does nothing.</summary>
    public static void Delete(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
