/*
 * Code-behind that builds the view model with a report service and a dialog service tied to this
 * window, sets it as the DataContext, and starts its asynchronous initialization once the window
 * has loaded.
 */
using System.Windows;

namespace ZENTATIX;

public partial class VerificationReportsWindow
{
    private readonly VerificationReportsWindowViewModel _viewModel;

    public VerificationReportsWindow()
    {
        InitializeComponent();
        _viewModel = new VerificationReportsWindowViewModel(
            new VerificationReportsService(),
            new DialogService(this));
        DataContext = _viewModel;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }
}
