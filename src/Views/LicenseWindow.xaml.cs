using System.Windows;

namespace EvvoDex.Views;

/// <summary>Лицензии библиотек, которые поставляются с программой.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
