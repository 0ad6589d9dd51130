using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;

namespace ZaltaNor.Designer.Views;

/// <summary>
/// Last-resort modal error dialog. Shows the user-friendly headline + message
/// and exposes a collapsed Expander with stack trace + system info, plus a
/// Copy-to-clipboard button (falling back to a temp file if CF_TEXT fails).
/// </summary>
public partial class GlobalErrorDialog : Window
{
    /// <summary>
    /// Holds exactly the report shown in Details, so Copy hands out the redacted text and never the
    /// raw exception.
    /// </summary>
    private string _clipboardPayload = string.Empty;

    private GlobalErrorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Marshals to the UI thread if needed and shows the dialog modally over
    /// the app's MainWindow (or center screen if no main window is up yet).
    /// Never throws — if we cannot even show the dialog, the call is silently
    /// dropped (logs are already written by the caller).
    /// </summary>
    public static void Show(Exception ex, string? headline = null, string origin = "explicit")
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Re-enters Show on the UI thread and blocks the calling thread until the user closes
            // the dialog.
            try { dispatcher.Invoke(() => Show(ex, headline, origin)); }
            catch { /* dispatcher gone, app exiting */ }
            return;
        }

        try
        {
            var win = new GlobalErrorDialog();
            win.Populate(ex, headline, origin);

            // Owner is set only when the main window is loaded and visible, since a window cannot
            // own a dialog before it has been shown; otherwise the dialog stays unowned.
            var main = System.Windows.Application.Current?.MainWindow;
            if (main is not null
                && main.IsLoaded
                && main.IsVisible
                && !ReferenceEquals(main, win))
            {
                win.Owner = main;
            }

            win.ShowDialog();
        }
        catch (Exception dialogEx)
        {
            // Last-ditch: fall back to MessageBox so the app stays unblocked.
            try
            {
                // The fallback shows the raw ex.Message, which is not redacted, because it skips
                // BuildReport.
                System.Windows.MessageBox.Show(
                    (headline ?? "Chyba") + "\n\n" + ex.Message,
                    "ZaltaNor",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Truly nothing more we can do — app is exiting.
            }
        }
    }

    private void Populate(Exception ex, string? headline, string origin)
    {
        // The headline is resolved once here so the dialog text and the report's Headline line
        // always match.
        var effectiveHeadline = headline ?? ZaltaNor.Designer.Resources.Strings.Get("Error_DefaultHeadline");
        HeadlineText.Text = effectiveHeadline;

        // Show the exception message as-is. Services already produce
        // user-facing messages and we never want to reformat them into
        // another stock phrase.
        MessageText.Text = ex.Message;

        var report = BuildReport(ex, effectiveHeadline, origin);
        DetailsText.Text = report;
        _clipboardPayload = report;
    }

    /// <summary>
    /// Pads a translated report label (with its colon) to a fixed width with
    /// trailing spaces, so the values that follow line up in one column.
    /// </summary>
    private static string ReportLabel(string key)
        => (ZaltaNor.Designer.Resources.Strings.Get(key) + ":").PadRight(11);

    /// <summary>
    /// Builds an English, developer-facing diagnostic block. Stack traces and
    /// .NET exception messages are intentionally not translated — they're
    /// pasted into bug reports and have to stay greppable in their original
    /// form. Only the report's section headers and a small set of structural
    /// labels get localized.
    /// Personal data: user names in paths / UNC paths get redacted and
    /// branded hostnames get hashed.
    /// </summary>
    private static string BuildReport(Exception ex, string headline, string origin)
    {
        var sb = new System.Text.StringBuilder(2048);

        sb.AppendLine(ZaltaNor.Designer.Resources.Strings.Get("ErrReport_Title"));
        sb.AppendLine("====================");
        sb.Append(ReportLabel("ErrReport_Headline")).AppendLine(headline);
        sb.Append(ReportLabel("ErrReport_Type")).AppendLine(ex.GetType().FullName);
        sb.Append(ReportLabel("ErrReport_Message")).AppendLine(Redact(ex.Message));
        sb.Append(ReportLabel("ErrReport_Source")).AppendLine(origin);
        sb.Append(ReportLabel("ErrReport_Time")).AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();

        sb.Append(ReportLabel("ErrReport_App")).Append("ZaltaNor Designer ").AppendLine(SafeVersion());
        sb.Append("OS:        ").Append(Environment.OSVersion.VersionString)
          .Append(' ').AppendLine(Environment.Is64BitOperatingSystem ? "(x64)" : "(x86)");
        sb.Append(".NET:      ").AppendLine(Environment.Version.ToString());
        sb.Append(ReportLabel("ErrReport_Machine")).AppendLine(RedactHostname(Environment.MachineName));
        sb.Append(ReportLabel("ErrReport_Culture")).AppendLine(System.Globalization.CultureInfo.CurrentCulture.Name);
        sb.AppendLine();

        sb.AppendLine("Stack trace");
        sb.AppendLine("-----------");
        // When the exception was never thrown, StackTrace is null, so the localized placeholder is
        // printed in its place.
        sb.AppendLine(Redact(ex.StackTrace ?? ZaltaNor.Designer.Resources.Strings.Get("ErrReport_NoStack")));

        var inner = ex.InnerException;
        var depth = 1;
        // At most four inner exceptions are listed (depth 1..4), which keeps deep chains from
        // bloating the report.
        while (inner is not null && depth < 5)
        {
            sb.AppendLine();
            sb.Append("Inner exception #").Append(depth).AppendLine();
            sb.Append(inner.GetType().FullName).Append(": ").AppendLine(Redact(inner.Message));
            sb.AppendLine(Redact(inner.StackTrace ?? ZaltaNor.Designer.Resources.Strings.Get("ErrReport_NoStack")));
            inner = inner.InnerException;
            depth++;
        }

        // HRESULT is sometimes the only diagnostic clue we have — useful for
        // PresentationCore/ColorProfile issues like the 0x89990002 seen in
        // the wild. Only meaningful if the platform actually has one.
        try
        {
            var hr = Marshal.GetHRForException(ex);
            // Zero means no HRESULT is available, so the line is omitted.
            if (hr != 0)
            {
                sb.AppendLine();
                sb.Append("HRESULT: 0x").Append(hr.ToString("X8")).Append(" (").Append(hr).AppendLine(")");
            }
        }
        catch
        {
            // Never let GetHRForException abort the dialog.
        }

        return sb.ToString();
    }

    /// <summary>
    /// Anonymizes the current user's name and user directories in paths and
    /// UNC paths. Only applied to the report buffer built by BuildReport.
    /// </summary>
    private static string? Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            var user = Environment.UserName;
            if (!string.IsNullOrEmpty(user))
            {
                // The user name is escaped so any regex metacharacters in it match literally;
                // every occurrence is replaced, not only those inside paths.
                text = System.Text.RegularExpressions.Regex.Replace(
                    text,
                    System.Text.RegularExpressions.Regex.Escape(user),
                    "<user>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
        }
        catch { /* Environment.UserName theoretically can throw in some domain scenarios. */ }

        // This catches profile folders that differ from the current user name, e.g.
        // "C:\Users\anna\x" becomes "C:\Users\<user>\x".
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"([A-Za-z]:\\Users\\)([^\\/""'<>|:*?\r\n]+)",
            "$1<user>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // This is the same rule for UNC paths, e.g. "\\srv\Users\anna" becomes
        // "\\srv\Users\<user>"; the server name is kept.
        text = System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(\\\\[^\\]+(?:\\[^\\]+)*?\\Users\\)([^\\/""'<>|:*?\r\n]+)",
            "$1<user>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        return text;
    }

    /// <summary>
    /// Hostname is not a secret per se, but in enterprise environments it identifies
    /// the building/department/customer (e.g., "FACTORY01-...", "OFFICE-..."). We
    /// keep generic hostnames (DESKTOP-XXXX, LAPTOP-...) intact but hash branded
    /// names, preserving the ability to correlate reports from one machine without
    /// leaking the naming convention.
    /// </summary>
    private static string RedactHostname(string name)
    {
        if (string.IsNullOrEmpty(name)) return "(unknown)";
        string[] genericPrefixes = { "DESKTOP-", "LAPTOP-", "WIN-", "WORKGROUP", "COMPUTER" };
        foreach (var prefix in genericPrefixes)
        {
            // Matching is a case-insensitive prefix check, so "desktop-ab12" is kept unchanged.
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return name;
        }
        using var sha = SHA256.Create();
        // The first 8 hex digits of SHA-256 are stable per name, so reports from one machine can
        // still be correlated.
        var hash = Convert.ToHexString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name))).Substring(0, 8);
        return $"HOST-{hash}";
    }

    private static string SafeVersion()
    {
        // A version lookup failure must not break the report, so "?" is shown instead.
        try { return Services.AppInfo.Version; } catch { return "?"; }
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(_clipboardPayload);
            CopyConfirm.Visibility = Visibility.Visible;
        }
        catch (Exception clipEx)
        {
            // CF_TEXT channel occupied — write to %TEMP% and tell the user.
            try
            {
                // A timestamp to the second makes the file name unique per copy attempt within
                // that second.
                var path = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"zaltanor-error-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                System.IO.File.WriteAllText(path, _clipboardPayload);
                System.Windows.MessageBox.Show(
                    string.Format(ZaltaNor.Designer.Resources.Strings.Get("Error_ClipboardFailed"), clipEx.Message, path),
                    ZaltaNor.Designer.Resources.Strings.Get("Error_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch { /* user can still take a screenshot of the dialog */ }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;
}
