/*
 * Shows log entries of level Warning and above from an ISqliteLogger, ten at a time. OnAppearing
 * marks the page active and loads the page at _currentOffset. The refresh, previous and next
 * handlers move that offset and reload through LoadLogsAsync. LoadLogsAsync replaces the Logs
 * collection and raises change notifications for the bound IsLoading, CanLoadPrevious and
 * CanLoadNext. The _isActive flag, set and cleared by the appearing and disappearing overrides,
 * stops a load from starting, or from filling the list, once the page is hidden. The tap handler
 * shows or hides one entry's exception text.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.Logging;
using BrineRex.Support;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace BrineRex;

public partial class ErrorsPage : ContentPage
{
    private readonly ISqliteLogger _logger;
    /// <summary>
    /// Count of entries skipped before the shown page; 0 is the first page and each step is
    /// PageSize.
    /// </summary>
    private int _currentOffset = 0;
    private const int PageSize = 10;
    private bool _isActive;

    public ObservableCollection<LogEntry> Logs { get; } = new();
    public bool IsLoading { get; private set; }
    public bool CanLoadPrevious => _currentOffset > 0;
    private bool _hasMoreLogs = true;
    /// <summary>
    /// False while a load runs, so the Next button is disabled during loading.
    /// </summary>
    public bool CanLoadNext => _hasMoreLogs && !IsLoading;

    public ErrorsPage(ISqliteLogger logger)
    {
        _logger = logger;
        InitializeComponent();
        BindingContext = this;
    }

    /// <summary>
    /// Exceptions in an async void override cannot reach any caller, so they are caught and logged
    /// here.
    /// </summary>
    protected override async void OnAppearing()
    {
        try
        {
            _isActive = true;
            base.OnAppearing();
            await LoadLogsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to load logs", ex);
        }
    }

    protected override void OnDisappearing()
    {
        _isActive = false;
        base.OnDisappearing();
    }

    private async Task LoadLogsAsync()
    {
        // Skips overlapping loads and loads for a hidden page. IsLoading is a plain property, so
        // each change is announced by hand, and CanLoadNext is announced too because it reads
        // IsLoading.
        if (IsLoading || !_isActive) return;

        IsLoading = true;
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(CanLoadNext));

        try
        {
            var newLogs = await _logger.GetLogsAsync(
                limit: PageSize,
                offset: _currentOffset,
                minLevel: LogLevel.Warning);

            // The page may have been left while the query ran; the list is then left as it was.
            if (!_isActive) return;

            // Logs in der Collection aktualisieren
            Logs.Clear();
            // After filling the cleared collection, a full page (10 of 10) keeps Next enabled,
            // while 7 entries mark the last page.
            foreach (var log in newLogs)
            {
                Logs.Add(log);
            }

            // Prüfen ob es weitere Logs gibt
		_hasMoreLogs = newLogs.Count == PageSize; // Wenn weniger als PageSize Logs geladen wurden,
												  // gibt es wahrscheinlich keine weiteren
        }
        catch (Exception ex)
        {
            if (_isActive)
            {
                await DisplayAlertAsync("Error", $"Failed to load logs: {ex.Message}", "OK");
            }
        }
        finally
        {
            // Reset even after the page was left, so a later OnAppearing can load again;
            // notifications go out only while active.
            IsLoading = false;
            if (_isActive)
            {
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(CanLoadPrevious));
                OnPropertyChanged(nameof(CanLoadNext));
            }
        }
    }

    private async void OnPreviousPageClicked(object sender, EventArgs e)
    {
        try
        {
            if (_currentOffset <= 0 || IsLoading) return;

            // Clamped at zero: from offset 20 the previous page starts at 10, and from 10 at 0.
            _currentOffset = Math.Max(0, _currentOffset - PageSize);
            await LoadLogsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to load previous logs", ex);
        }
    }

    private async void OnNextPageClicked(object sender, EventArgs e)
    {
        try
        {
            // Same conditions as CanLoadNext, checked again because the button state may lag.
            if (!_hasMoreLogs || IsLoading) return;

            _currentOffset += PageSize;
            await LoadLogsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to load next logs", ex);
        }
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        try
        {
            if (IsLoading) return;
            _currentOffset = 0;  // Zurück zur ersten Seite
            await LoadLogsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to refresh logs", ex);
        }
    }

    private void OnExceptionToggleTapped(object sender, EventArgs e)
    {
        if (sender is not Label toggleLabel ||
            toggleLabel.BindingContext is not LogEntry)
            return;

        // Parent Grid finden (enthält beide Labels)
        var parentGrid = toggleLabel.Parent as Grid;
        if (parentGrid == null) return;

        // Text-Label im selben Grid finden
        var exceptionText = parentGrid.FindByName<Label>("ExceptionText");
        // Both labels sit in the same item grid built from the template; the toggle's text follows
        // the new visibility.
        if (exceptionText == null) return;

        // Sichtbarkeit umschalten
        exceptionText.IsVisible = !exceptionText.IsVisible;
        toggleLabel.Text = exceptionText.IsVisible
            ? "▼ Details ausblenden"
            : "▶ Details anzeigen";
    }
}
