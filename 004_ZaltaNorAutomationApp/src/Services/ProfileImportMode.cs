namespace ZaltaNor.Automation.App.Services;

/// <summary>
/// How an imported profile is stored.
/// </summary>
public enum ProfileImportMode
{
    Replace = 0,
    Copy = 1,
}
