using System.Text;

namespace ZaltaNor.Automation.App.Diagnostics;

/// <summary>
/// An unexpected failure, ready to be shown, logged and sent.
/// </summary>
/// <remarks>
/// The first line is what someone can act on without opening anything further;
/// everything after it — version, machine, the exception itself — is what makes
/// a failure answerable instead of anecdotal. Kept as plain text with
/// no markup so copying it into an e-mail or a ticket preserves all of it.
/// </remarks>
public sealed class ErrorReport
{
    /// <summary>The address the failure goes to.</summary>
    public const string SupportAddress = "support@helpdesk.example";

    private ErrorReport(string text, string summary, DateTimeOffset at)
    {
        this.Text = text;
        this.Summary = summary;
        this.At = at;
    }

    /// <summary>The whole report, ready to copy.</summary>
    public string Text { get; }

    /// <summary>
    /// What went wrong, as one line a person can act on without opening the full
    /// report.
    /// </summary>
    public string Summary { get; }

    /// <summary>When it happened.</summary>
    public DateTimeOffset At { get; }

    /// <summary>Builds a report from a caught failure.</summary>
    public static ErrorReport From(Exception exception, string source)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Taken once so the printed time and the At property always agree.
        var at = DateTimeOffset.Now;
        string text = new StringBuilder()
            .Append("ZaltaNor Automation — error report").AppendLine().AppendLine()
            .Append("Time:      ").Append(at.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)).AppendLine()
            .Append("Version:   ").Append(VersionOf(typeof(ErrorReport).Assembly)).AppendLine()
            .Append("Source:    ").Append(source).AppendLine()
            .Append("OS:        ").Append(Environment.OSVersion.VersionString)
            .Append(Environment.Is64BitProcess ? " (64-bit process)" : " (32-bit process)").AppendLine()
            .Append("Runtime:   ").Append(Environment.Version).AppendLine()
            .Append("Machine:   ").Append(Environment.MachineName).AppendLine()
            .AppendLine()
            .Append(exception).AppendLine()
            .ToString();

        return new ErrorReport(text, Describe(exception), at);
    }

    private static string VersionOf(System.Reflection.Assembly assembly)
    {
        string? informational = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)?.InformationalVersion;

        // Prefers the informational version because it can carry more than the four-part assembly
        // version; "?" keeps the Version line present when neither is set.
        return informational ?? assembly.GetName().Version?.ToString() ?? "?";
    }

    /// <summary>The innermost message — the part that names what actually failed.</summary>
    private static string Describe(Exception exception)
    {
        var current = exception;
        // Walks to the innermost exception, so a wrapper whose message only says "see inner
        // exception" never becomes the summary.
        while (current.InnerException is { } inner)
            current = inner;

        return current.Message;
    }

    /// <summary>
    /// Appends the report to the log file at <paramref name="path"/>. Never throws
    /// on I/O failure: a report that cannot be written to disk is still being shown
    /// to the person.
    /// </summary>
    public bool TryWriteTo(string path)
    {
        try
        {
            string? directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, and creating an empty directory would throw,
            // so that case writes relative to the working directory.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // Appends rather than overwrites, so earlier reports stay in the same file; the
            // 72-dash rule separates one report from the next.
            File.AppendAllText(path, this.Text + new string('-', 72) + Environment.NewLine);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A <c>mailto:</c> address prefilled with the report. Body length is capped
    /// because client behaviour degrades well above this; the copy button is the
    /// path for the complete text.
    /// </summary>
    public string MailtoUri(int bodyLimit = 1800)
    {
        // Cuts by UTF-16 code units, before escaping: a 1800-char body can grow several times
        // longer once percent-encoded, and a cut can split a surrogate pair.
        string body = this.Text.Length <= bodyLimit
            ? this.Text
            : this.Text[..bodyLimit] + Environment.NewLine + "… (truncated — full report in the log file)";

        // Every part is escaped with EscapeDataString so newlines, '&' and '?' in the report
        // cannot end the body or start a new mailto field.
        return "mailto:" + SupportAddress
            + "?subject=" + Uri.EscapeDataString("ZaltaNor Automation — error report")
            + "&body=" + Uri.EscapeDataString(body);
    }
}
