using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Windows.Input;
using Microsoft.Data.SqlClient;

namespace ZENTATIX;

internal sealed class VerificationReportsWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// First choice of both lists: it puts null into the filter, which the service reads as no
    /// restriction.
    /// </summary>
    private static readonly DirectoryLookupItem AnyItem = new() { Name = "Все" };

    private readonly VerificationReportsService _service;
    private readonly DialogService _dialogService;
    private VerificationReportData _report = new();

    // Counts the loads started, so that a slower earlier load cannot replace a later report.
    private int _reportLoadCount;

    public VerificationReportsWindowViewModel(VerificationReportsService service, DialogService dialogService)
    {
        _service = service;
        _dialogService = dialogService;
        LoadReportCommand = new RelayCommand(LoadReportAsync);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DirectoryLookupItem> CustomerItems { get; } = [AnyItem];

    public ObservableCollection<DirectoryLookupItem> MeasurementAreaItems { get; } = [AnyItem];

    public DirectoryLookupItem SelectedCustomer { get; set; } = AnyItem;

    public DirectoryLookupItem SelectedMeasurementArea { get; set; } = AnyItem;

    /// <summary>
    /// Empty dates place no restriction.
    /// </summary>
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public ICommand LoadReportCommand { get; }

    public VerificationReportData Report
    {
        get => _report;
        private set
        {
            _report = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Report)));
        }
    }

    public async Task InitializeAsync()
    {
        var customers = await RunServiceAsync(_service.LoadCustomerItems);
        if (customers is null)
        {
            return;
        }

        foreach (var item in customers)
        {
            CustomerItems.Add(item);
        }

        var areas = await RunServiceAsync(_service.LoadMeasurementAreaItems);
        if (areas is null)
        {
            return;
        }

        foreach (var item in areas)
        {
            MeasurementAreaItems.Add(item);
        }

        await LoadReportAsync();
    }

    private async Task LoadReportAsync()
    {
        var loadNumber = ++_reportLoadCount;
        var filter = new VerificationReportFilter
        {
            CustomerId = SelectedCustomer == AnyItem ? null : SelectedCustomer.Id,
            MeasurementAreaId = SelectedMeasurementArea == AnyItem ? null : SelectedMeasurementArea.Id,
            DateFrom = DateFrom,
            DateTo = DateTo
        };

        var report = await RunServiceAsync(() => _service.LoadReport(filter));
        if (report is not null && loadNumber == _reportLoadCount)
        {
            Report = report;
        }
    }

    /// <summary>
    /// The service runs off the UI thread; its errors are shown, and the window keeps working. A date
    /// typed outside SQL Server's datetime range fails in the service too and must not end the
    /// program.
    /// </summary>
    private async Task<T?> RunServiceAsync<T>(Func<T> load)
        where T : class
    {
        try
        {
            return await Task.Run(load);
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqlException or SqlTypeException or ArgumentOutOfRangeException)
        {
            _dialogService.ShowError(ex.Message);
            return default;
        }
    }
}
