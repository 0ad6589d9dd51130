/*
 * Shows a modal dialog styled by the application's theme resources and returns the button the user
 * picked, as a MessageBoxResult. Show is the only entry point. It creates the window, sets the
 * text, icon and buttons, picks an owner, and blocks in ShowDialog. Each button's Click handler
 * stores its result, and Show reads that result after the dialog closes. ShowError is a shorthand
 * that appends the exception's message.
 */
using System;
using System.Windows;
using ZaltaNor.Designer.Resources;

namespace ZaltaNor.Designer.Views;

public partial class ThemedMessageBox : Window
{
    /// <summary>
    /// Stays None if the window closes without any button's Click handler running.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

    /// <summary>
    /// Private, so instances only come from Show, which fills in text, icon and buttons before
    /// showing.
    /// </summary>
    private ThemedMessageBox()
    {
        InitializeComponent();
    }

    public static MessageBoxResult Show(
        string message,
        string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.Information)
    {
        var dlg = new ThemedMessageBox
        {
            Title = caption,
        };
        dlg.MessageText.Text = message;
        dlg.ApplyIcon(icon);
        dlg.BuildButtons(buttons);

        // Only a main window that is loaded and visible becomes the owner. Otherwise the dialog
        // opens without an owner.
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner != null && owner.IsLoaded && owner.IsVisible)
            dlg.Owner = owner;

        dlg.ShowDialog();
        return dlg.Result;
    }

    public static void ShowError(string message, Exception ex)
    {
        // The exception message goes after a blank line. The caption is always the fixed product
        // name, and only OK is offered.
        Show(message + "\n\n" + ex.Message, "ZaltaNor", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void ApplyIcon(MessageBoxImage icon)
    {
        // Information, None and any unlisted value fall to the default glyph, which uses the same
        // blue as Question.
        switch (icon)
        {
            case MessageBoxImage.Error:
                IconText.Text      = "\uE783";
                IconText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(232, 17, 35));
                break;
            case MessageBoxImage.Warning:
                IconText.Text      = "\uE7BA";
                IconText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 193, 7));
                break;
            case MessageBoxImage.Question:
                IconText.Text      = "\uE897";
                IconText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 120, 212));
                break;
            default:
                IconText.Text      = "\uE946";
                IconText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 120, 212));
                break;
        }
    }

    private void BuildButtons(MessageBoxButton layout)
    {
        // Clearing first means AddButton's count-based margin check starts from an empty panel.
        ButtonPanel.Children.Clear();

        switch (layout)
        {
            case MessageBoxButton.OK:
                AddButton("OK", MessageBoxResult.OK, isAccent: true, isDefault: true);
                break;

            case MessageBoxButton.OKCancel:
                AddButton("OK",                                          MessageBoxResult.OK,     isAccent: true, isDefault: true);
                AddButton(Strings.Get("Dialog_Cancel"),                  MessageBoxResult.Cancel, isCancel: true);
                break;

            case MessageBoxButton.YesNo:
                AddButton(Strings.Get("Dialog_Yes"), MessageBoxResult.Yes, isAccent: true, isDefault: true);
                AddButton(Strings.Get("Dialog_No"),  MessageBoxResult.No);
                break;

            case MessageBoxButton.YesNoCancel:
                AddButton(Strings.Get("Dialog_Yes"),    MessageBoxResult.Yes, isAccent: true, isDefault: true);
                AddButton(Strings.Get("Dialog_No"),     MessageBoxResult.No);
                AddButton(Strings.Get("Dialog_Cancel"), MessageBoxResult.Cancel, isCancel: true);
                break;
        }
    }

    private void AddButton(string content, MessageBoxResult result,
                            bool isAccent = false, bool isDefault = false, bool isCancel = false)
    {
        var btn = new System.Windows.Controls.Button
        {
            Content   = content,
            MinWidth  = 90,
            IsDefault = isDefault,
            IsCancel  = isCancel,
        };

        btn.SetResourceReference(FrameworkElement.StyleProperty, isAccent ? "AccentButton" : "DialogButton");

        // Only buttons after the first get a left margin, giving 8-pixel gaps with no leading gap.
        if (ButtonPanel.Children.Count > 0)
            btn.Margin = new Thickness(8, 0, 0, 0);

        // Result keeps the exact button because DialogResult is only a bool. Cancel gives false
        // and every other button true. Either value closes a window opened with ShowDialog.
        btn.Click += (_, _) =>
        {
            Result = result;
            DialogResult = result != MessageBoxResult.Cancel;
        };

        ButtonPanel.Children.Add(btn);
    }
}
