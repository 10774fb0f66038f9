/*
 * A modal notice dialog built and shown by the static Show method. Show chooses an owner or
 * centres the dialog on screen, and fills the header and optional body. It then colours the icon
 * and the OK button by the dialog kind before blocking until the dialog is closed.
 */
using System.Windows;
using System.Windows.Media;

namespace EvvoDex.Views;

/// <summary>
/// Информационное окно-предупреждение с кнопкой ОК.
/// </summary>
public partial class InfoDialog : Window
{
    public enum DialogKind
    {
        Info,
        Warning
    }

    public InfoDialog()
    {
        InitializeComponent();
    }

    public static void Show(string title, string header, string? body,
        DialogKind kind = DialogKind.Info, Window? owner = null)
    {
        // With no owner given, the application's main window is used. Application.Current may be
        // null, and then the dialog is centred.
        var ownerWindow = owner ?? Application.Current?.MainWindow;
        var dialog = new InfoDialog
        {
            Title = title
        };

        // Если владельца нет или он ещё не отображается, показываем как CenterScreen:
        // окно, которое ещё не показывалось, WPF не даёт назначить владельцем.
        if (ownerWindow is null || !ownerWindow.IsVisible)
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else
            dialog.Owner = ownerWindow;

        dialog.HeaderText.Text = header ?? string.Empty;
        dialog.BodyText.Text = body ?? string.Empty;
        // A body that is null, empty or only whitespace collapses the body text, leaving just the
        // header.
        dialog.BodyText.Visibility = string.IsNullOrWhiteSpace(body)
            ? Visibility.Collapsed
            : Visibility.Visible;

        dialog.ApplyKind(kind);
        // ShowDialog blocks the caller until the user closes the dialog.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Warning gets the orange colour pair and every other kind gets the blue one. The same
    /// top-to-bottom gradient is applied to both the icon circle and the OK button.
    /// </summary>
    private void ApplyKind(DialogKind kind)
    {
        string start, end, iconKind;
        switch (kind)
        {
            case DialogKind.Warning:
                start = "#FFB74D"; end = "#EF6C00"; iconKind = "AlertOutline";
                break;
            default:
                start = "#42A5F5"; end = "#1565C0"; iconKind = "InformationOutline";
                break;
        }

        IconCircle.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(start),
            (Color)ColorConverter.ConvertFromString(end),
            new Point(0, 0), new Point(0, 1));

        // Enum.Parse throws if the name is not a PackIconKind member, so the icon names above must
        // match that enum exactly.
        KindIcon.Kind = (MaterialDesignThemes.Wpf.PackIconKind)
            Enum.Parse(typeof(MaterialDesignThemes.Wpf.PackIconKind), iconKind);

        BtnOk.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(start),
            (Color)ColorConverter.ConvertFromString(end),
            new Point(0, 0), new Point(0, 1));
        // A transparent border and white text keep the button readable on either gradient.
        BtnOk.BorderBrush = Brushes.Transparent;
        BtnOk.Foreground = Brushes.White;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
