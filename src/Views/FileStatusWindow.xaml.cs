/*
 * Shows a fixed result message whose icon, text and colour are set once in the constructor from a
 * FileStatusKind. OK closes the window.
 */
using System.Windows;
using System.Windows.Media;

namespace EvvoDex.Views;

public enum FileStatusKind
{
    Success,
    Empty
}

public partial class FileStatusWindow : Window
{
    public FileStatusWindow(FileStatusKind kind)
    {
        InitializeComponent();

        // Any kind other than Success gets the empty-file appearance.
        if (kind == FileStatusKind.Success)
        {
            IconText.Text = "✅";
            MessageText.Text = "Чеки коррекции из Excel успешно оформлены";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(27, 94, 32));
        }
        else
        {
            IconText.Text = "📄";
            MessageText.Text = "Файл пустой";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(92, 111, 138));
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
