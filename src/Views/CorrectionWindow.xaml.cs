/*
 * Hosts a CorrectionViewModel that it builds from the main view model, and closes when that model
 * raises CloseRequested. Scale and portrait or landscape layout are chosen once, at construction.
 * On close, the window unsubscribes from the model and then disposes it.
 */
using System.Windows;
using System.Windows.Media;
using EvvoDex.Utils;
using EvvoDex.ViewModels;

namespace EvvoDex.Views;

public partial class CorrectionWindow : Window
{
    private readonly CorrectionViewModel _vm;

    public CorrectionWindow(MainViewModel mainVm)
    {
        InitializeComponent();
        // The window owns this view model and disposes it in OnClosed.
        _vm = new CorrectionViewModel(mainVm);
        _vm.CloseRequested += VmOnCloseRequested;
        DataContext = _vm;

        // Применяем адаптивный масштаб только к RootGrid.
        double scale = AdaptiveLayoutHelper.GetCorrectionWindowScale();
        RootGrid.LayoutTransform = new ScaleTransform(scale, scale);

        // Orientation is read only here, so a later rotation does not switch the layout.
        if (AdaptiveLayoutHelper.IsPortrait)
        {
            LandscapePanel.Visibility = Visibility.Collapsed;
            PortraitPanel.Visibility = Visibility.Visible;
        }
        else
        {
            LandscapePanel.Visibility = Visibility.Visible;
            PortraitPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void VmOnCloseRequested() => Close();

    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _vm.CloseRequested -= VmOnCloseRequested;
        // Disposal comes after unsubscribing, so a closed window no longer reacts to the model.
        _vm.Dispose();
    }
}
