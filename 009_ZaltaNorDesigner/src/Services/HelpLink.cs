using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ZaltaNor.Designer.Resources;
using ZaltaNor.Designer.Views;

namespace ZaltaNor.Designer.Services;

/// <summary>
/// Attached property "Topic": setting it on a Window adds a caption help button that opens this
/// topic, and the Help command falls back to it when no parameter is given.
/// </summary>
public static class HelpLink
{
    public static readonly DependencyProperty TopicProperty =
        DependencyProperty.RegisterAttached("Topic", typeof(string), typeof(HelpLink),
            new PropertyMetadata(null, OnTopicChanged));

    private const string WebCzech = "https://vendor.example/docs";
    private const string WebEnglish = "https://vendor.example/en/docs";

    // P/Invoke surface backing the contextual-help button in the window caption:
    // the maximize/minimize boxes are removed and WS_EX_CONTEXTHELP is set, then
    // WM_SYSCOMMAND(SC_CONTEXTHELP) opens the window's topic.
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    private const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    private const int WS_MAXIMIZEBOX = 0x00010000, WS_MINIMIZEBOX = 0x00020000;
    private const int WS_EX_CONTEXTHELP = 0x00000400;
    private const int WM_SYSCOMMAND = 0x0112, SC_CONTEXTHELP = 0xF180;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
        SWP_FRAMECHANGED = 0x0020;

    /// <summary>Manual folder for a UI culture: the documentation is bilingual only
    /// (cs/sk share the <c>cs</c> manual); every other culture falls back to English.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="culture"/> is <see langword="null"/>.</exception>
    public static string LanguageFolder(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        string code = culture.TwoLetterISOLanguageName;
        return code is "cs" or "sk" ? "cs" : "en";
    }

    /// <summary>Absolute path of the bundled manual's <c>index.html</c>, or
    /// <see langword="null"/> when the build shipped without it.</summary>
    public static string? LocalManual(CultureInfo culture, string? baseDirectory = null)
    {
        string path = Path.Combine(baseDirectory ?? AppContext.BaseDirectory,
            "Help", LanguageFolder(culture), "index.html");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Help address for a window's topic: the bundled manual when present,
    /// the web documentation otherwise; the topic is appended as the fragment.</summary>
    public static string Address(CultureInfo culture, string? topic, string? baseDirectory = null)
    {
        // A null or empty topic yields no fragment, so the manual opens at its start page.
        string fragment = string.IsNullOrEmpty(topic) ? "" : "#" + topic;
        string? local = LocalManual(culture, baseDirectory);
        if (local is not null)
            return new Uri(local).AbsoluteUri + fragment;
        return (LanguageFolder(culture) == "cs" ? WebCzech : WebEnglish) + fragment;
    }

    /// <summary>Opens the manual topic in the default browser. A local <c>file:</c> address
    /// with a topic goes through a small redirect page, because shell-executing a file URI
    /// may drop the fragment. Failures are reported to the user.</summary>
    public static void Open(string? topic = null)
    {
        string uri = Address(Strings.CurrentCulture, topic);
        try
        {
            string target = uri;
            // Only a file address with a topic needs the redirect; web addresses and topic-less
            // file addresses keep their fragment when shell-executed.
            if (uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(topic))
                target = WriteRedirect(uri);
            // UseShellExecute is required on .NET 8 to hand a URL or .html path to the default
            // browser; without it Process.Start looks for an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or System.InvalidOperationException
                                       or IOException or UnauthorizedAccessException)
        {
            // The message shows the computed address, not the redirect path, so the user can paste
            // it into a browser.
            ThemedMessageBox.Show(string.Format(Strings.Get("Help_OpenFailed"), uri),
                Strings.Get("Help_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // One temp file, overwritten per call; it must still exist when the browser opens it.
    private static string WriteRedirect(string address)
    {
        string dir = Path.Combine(Path.GetTempPath(), "ZaltaNor");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "help.html");
        // HTML-escape for the attribute/text context, JSON-escape for the script string context.
        string htmlUri = WebUtility.HtmlEncode(address);
        // Serialize yields a quoted, escaped JS string literal, so the address can be dropped into
        // location.replace(...) without its own quotes.
        string jsUri = JsonSerializer.Serialize(address);
        File.WriteAllText(path,
            "<!doctype html><meta charset=\"utf-8\">" +
            $"<meta http-equiv=\"refresh\" content=\"0;url={htmlUri}\">" +
            $"<script>location.replace({jsUri});</script>" +
            $"<a href=\"{htmlUri}\">{htmlUri}</a>");
        return path;
    }

    private static void OnTopicChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The caption help button only shows without maximize/minimize boxes, so those are
        // removed; the hook turns SC_CONTEXTHELP into opening the window's topic.
        if (d is not Window { } window || e.OldValue is not null || e.NewValue is null)
            return;
        // The HWND does not exist until SourceInitialized, so the style changes must wait for it.
        window.SourceInitialized += (_, _) =>
        {
            IntPtr h = new WindowInteropHelper(window).Handle;
            SetWindowLong(h, GWL_STYLE, GetWindowLong(h, GWL_STYLE) & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX));
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_CONTEXTHELP);
            // SWP_FRAMECHANGED makes the non-client area redraw, so the new styles show; without
            // it the help button may not appear until the frame repaints.
            SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            HwndSource.FromHwnd(h)?.AddHook((IntPtr _, int msg, IntPtr wParam, IntPtr _, ref bool handled) =>
            {
                // The low four bits of an SC_* wParam are used by the system, so they are masked
                // off before comparing.
                if (msg == WM_SYSCOMMAND && ((long)wParam & 0xFFF0) == SC_CONTEXTHELP)
                {
                    // GetTopic is read when the button is pressed, so the window's current topic
                    // is used.
                    Open(GetTopic(window));
                    handled = true;
                }
                return IntPtr.Zero;
            });
        };
    }

    /// <summary>Binds <c>ApplicationCommands.Help</c> on every window: it opens the command
    /// parameter's topic, else the window's topic, else the overview.</summary>
    public static void RegisterForAllWindows()
    {
        CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(
            ApplicationCommands.Help,
            (sender, e) =>
            {
                // An empty-string parameter is not null, so it beats the window topic and opens
                // the manual without a fragment.
                Open(e.Parameter as string ?? GetTopic((DependencyObject)sender));
                e.Handled = true;
            },
            (_, e) => { e.CanExecute = true; e.Handled = true; }));
    }

    public static string? GetTopic(DependencyObject element) =>
        (string?)element.GetValue(TopicProperty);

    public static void SetTopic(DependencyObject element, string? value) =>
        element.SetValue(TopicProperty, value);
}
