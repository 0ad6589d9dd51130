using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Media;
using ZaltaNor.PrintStation.Resources;

namespace ZaltaNor.PrintStation.Views;

/// <summary>
/// Ersatz für <see cref="MessageBox"/> im App-Stil
/// (siehe <c>Views/MessageWindow.xaml</c>). Wie <see cref="MessageBox.Show"/> blockiert
/// der Aufruf bis der Anwender mit "OK" bestätigt.
/// </summary>
public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Zeigt eine Meldung an und blockiert bis der Anwender mit "OK" bestätigt.
    /// </summary>
    public static void Show(string message, string? title = null,
        MessageKind kind = MessageKind.Warning)
    {
        // Without a running Application there is no dispatcher or resources, so the call silently
        // does nothing.
        var app = Application.Current;
        if (app is null) return;

        // Dialoge können aus Hintergrund-Threads kommen — UI-Thread erzwingen.
        if (!app.Dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the background caller still blocks until OK is pressed.
            app.Dispatcher.Invoke(() => Show(message, title, kind));
            return;
        }

        var window = new MessageWindow
        {
            Title = title ?? Strings.Get("App_Title"),
        };
        window.MessageText.Text = message;

        (window.KindIcon.Text, window.KindIcon.Foreground) = kind switch
        {
            MessageKind.Error => ("\uEA39", (Brush)app.FindResource("Error")), // StatusErrorFull
            MessageKind.Information => ("\uE946", (Brush)app.FindResource("Accent")), // Info
            _ => ("\uE7BA", (Brush)new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x6B))), // Warning
        };

        // Als Owner das aktive Fenster nehmen, sonst das sichtbare Hauptfenster;
        // ohne sichtbaren Owner erscheint der Dialog in der Bildschirmmitte.
        var owner = app.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, window))
            ?? (app.MainWindow is { IsVisible: true } main ? main : null);
        // An owner must be visible; WPF refuses to use a window that has not been shown as an
        // owner.
        if (owner != null && owner.IsVisible)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        (kind == MessageKind.Error ? SystemSounds.Hand
            : kind == MessageKind.Information ? SystemSounds.Asterisk
            : SystemSounds.Exclamation).Play();
        // ShowDialog blocks until OK sets DialogResult or the window is closed.
        window.ShowDialog();
    }

    /// <summary>
    /// Setting DialogResult closes the modal window.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

/// <summary>Bestimmt Icon, Icon-Farbe und Systemton des <see cref="MessageWindow"/>.</summary>
public enum MessageKind
{
    Information,
    Warning,
    Error,
}
