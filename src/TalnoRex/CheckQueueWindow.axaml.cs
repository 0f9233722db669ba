/*
 * Displays the check queue fed by a CheckQueueWatcher that the constructor starts with the app's
 * UUID and Window_Closing disposes. The watcher's two events are posted to the UI thread, where
 * they replace Checks and set IsRefreshing, which the XAML binds to swap the list for a spinning
 * icon. Sort state lives in two fields shared by header clicks, incoming updates and the arrow
 * labels, so each new list arrives already ordered by the current column. A double-tap asks for a
 * lock on the selected check, then either opens its preview and refreshes or shows an alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalnoRex;

public partial class CheckQueueWindow : Window
{
    /// <summary>
    /// Bound in XAML: true shows the spinning icon and hides the list.
    /// </summary>
    public static readonly StyledProperty<bool> IsRefreshingProperty =
        AvaloniaProperty.Register<CheckQueueWindow, bool>(nameof(IsRefreshing), false);

    public static readonly StyledProperty<System.Collections.ObjectModel.ObservableCollection<CheckInfo>> ChecksProperty =
        AvaloniaProperty.Register<CheckQueueWindow, System.Collections.ObjectModel.ObservableCollection<CheckInfo>>(
            nameof(Checks), new System.Collections.ObjectModel.ObservableCollection<CheckInfo>());

    /// <summary>
    /// Replaced wholesale rather than edited in place, which rebinds the ListBox's ItemsSource.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CheckInfo> Checks
    {
        get => GetValue(ChecksProperty);
        set => SetValue(ChecksProperty, value);
    }

    public bool IsRefreshing
    {
        get => GetValue(IsRefreshingProperty);
        set => SetValue(IsRefreshingProperty, value);
    }

    private readonly CheckQueueWatcher _watcher;
    
    /// <summary>
    /// Current sort key, matched against the header cells' Tag strings; starts as check number
    /// ascending.
    /// </summary>
    private string _sortColumn = "CheckNumber";
    private bool _sortAscending = true;

    public CheckQueueWindow()
    {
        InitializeComponent();

        // Lets the Checks and IsRefreshing bindings resolve against the window itself.
        DataContext = this;

        _watcher = new CheckQueueWatcher(AppService.UUID);

        _watcher.ChecksUpdated += Watcher_ChecksUpdated;
        _watcher.RefreshingChanged += Watcher_RefreshingChanged;

        // Both handlers are attached first, so any event raised from Start onward reaches them.
        _watcher.Start();

        UpdateSortIndicators();
    }

    private void Watcher_ChecksUpdated(object? sender, CheckQueueWatcher.ChecksUpdatedEventArgs e)
    {
        // The styled property and bound list must change on the UI thread, whichever thread raises
        // the event; sorting uses the sort state current when the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            Checks = new System.Collections.ObjectModel.ObservableCollection<CheckInfo>(SortChecks(e.Checks));
        });
    }

    private void HeaderCell_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var cell = sender as Control;

        var column = cell?.Tag as string;

        if (column == null) return;

        // Clicking the active column flips direction; another column starts ascending. Example:
        // from Check # ascending, clicking Amount gives Amount ascending, and clicking it again
        // gives descending.
        if (_sortColumn == column)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = column;
            _sortAscending = true;
        }

        // The sorted sequence reads the old Checks lazily, but the new collection copies it fully
        // before the property is replaced.
        Checks = new System.Collections.ObjectModel.ObservableCollection<CheckInfo>(SortChecks(Checks));

        UpdateSortIndicators();
    }

    private IEnumerable<CheckInfo> SortChecks(IEnumerable<CheckInfo> source)
    {
        // Any unmatched key falls back to check number order; OrderBy is stable, so equal keys
        // keep their incoming order.
        return _sortColumn switch
        {
            "Payee" => _sortAscending ? source.OrderBy(c => c.Payee) : source.OrderByDescending(c => c.Payee),
            "Amount" => _sortAscending ? source.OrderBy(c => c.PaymentAmount) : source.OrderByDescending(c => c.PaymentAmount),
            "Date" => _sortAscending ? source.OrderBy(c => c.CheckDate) : source.OrderByDescending(c => c.CheckDate),
            _ => _sortAscending ? source.OrderBy(c => c.CheckNumber) : source.OrderByDescending(c => c.CheckNumber)
        };
    }

    private void UpdateSortIndicators()
    {
        var arrow = _sortAscending ? "▲" : "▼";

        SortArrowCheckNumber.Text = _sortColumn == "CheckNumber" ? arrow : "";
        SortArrowPayee.Text = _sortColumn == "Payee" ? arrow : "";
        SortArrowAmount.Text = _sortColumn == "Amount" ? arrow : "";
        SortArrowDate.Text = _sortColumn == "Date" ? arrow : "";
    }        
    
    private void Watcher_RefreshingChanged(object? sender, bool isRefreshing)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsRefreshing = isRefreshing;
        });
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Check_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is ListBox listBox)
        {
            // Acts on the ListBox selection, not on the element under the pointer.
            var selectedItem = listBox.SelectedItem;

            if (selectedItem is CheckInfo selectedCheck)
            {
                Log.Debug($"Double-clicked on: {selectedCheck.CheckNumber}");

                var isLocked = await AuthService.GetLock(AppService.UUID, selectedCheck.CheckNumber, AppService.App);

                if (isLocked)
                {

                    var check = await AuthService.GetCheck(AppService.UUID, selectedCheck.CheckNumber, AppService.App);

                    var checkPreviewWindow = new CheckPreviewWindow
                    {
                        Check = check
                    };

                    await checkPreviewWindow.ShowDialog(this);

                    // Runs only after the modal preview closes, since ShowDialog is awaited.
                    _watcher.RefreshNow();
                }
                else
                {
                    var alertWindow = new AlertWindow
                    {
                        Message = $"Check # {selectedCheck.CheckNumber} is locked for printing by another workstation."
                    };

                    await alertWindow.ShowDialog(this);

                }
            }
        }
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Detaching before Dispose keeps further watcher events from posting updates to the
        // closing window.
        _watcher.ChecksUpdated -= Watcher_ChecksUpdated;
        _watcher.RefreshingChanged -= Watcher_RefreshingChanged;

        _watcher.Dispose();
    }
}
