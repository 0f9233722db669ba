/*
 * Shows a generated cheque's pages as images scaled by a shared zoom level, lets the user pan them
 * by dragging with the left button, and sends the cheque PDF to the workstation's cheque printer.
 * When the window loads, RefreshCheck builds the PDF path and page images from Check; the item
 * template shows the images, and Print sends the PDF path to the printer. After a print attempt,
 * whether or not it threw, the user confirms the result, and only an "OK" server reply sets
 * _printed and closes the window. On close, _printed decides whether the cheque's server lock is
 * released.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalnoRex;

public partial class CheckPreviewWindow : Window
{
    /// <summary>
    /// Starting zoom and the registered default of ZoomLevelProperty; RefreshCheck and Reset View
    /// both restore it.
    /// </summary>
    private static double DefaultZoomLevel = 0.28;

    private readonly Cursor _panCursor = new Cursor(StandardCursorType.SizeAll);
    private readonly Cursor _hoverCursor = new Cursor(StandardCursorType.Hand);
    /// <summary>
    /// Drag state is set on a left-button press and cleared by CleanupDragState; the start position
    /// and offset are snapshots from the press, so each move is measured from the press point
    /// rather than added up.
    /// </summary>
    private bool _isDragging = false;
    private Point _startPointerPosition;
    private Vector _startScrollOffset;
    /// <summary>
    /// Set only after the server answers "OK"; CheckPreview_Closed reads it to decide whether to
    /// release the lock.
    /// </summary>
    private bool _printed;

    /// <summary>
    /// Filled by CheckPrinter.CreateCheckPDF and stays empty until a refresh succeeds; Print sends
    /// this path to the printer.
    /// </summary>
    public string PdfFilepath { get; set; } = string.Empty;

    public static readonly StyledProperty<CheckInfo?> CheckProperty =
    AvaloniaProperty.Register<CheckPreviewWindow, CheckInfo?>(nameof(Check));

    public CheckInfo Check
    {
        get => GetValue(CheckProperty);
        set => SetValue(CheckProperty, value);
    }

    /// <summary>
    /// Each entry holds one page's image bytes, which BytesToImageConverter in the item template
    /// turns into an image; RefreshCheck replaces the whole list.
    /// </summary>
    public static readonly StyledProperty<List<byte[]>> PageImagesProperty =
        AvaloniaProperty.Register<CheckPreviewWindow, List<byte[]>>(nameof(PageImages), new List<byte[]>());

    public List<byte[]> PageImages
    {
        get => GetValue(PageImagesProperty);
        set => SetValue(PageImagesProperty, value);
    }

    /// <summary>
    /// Bound to ScaleX and ScaleY of each page's layout transform, so one value rescales every
    /// page.
    /// </summary>
    public static readonly StyledProperty<double> ZoomLevelProperty =
    AvaloniaProperty.Register<CheckPreviewWindow, double>(nameof(ZoomLevel), DefaultZoomLevel);

    public double ZoomLevel
    {
        get => GetValue(ZoomLevelProperty);
        set => SetValue(ZoomLevelProperty, value);
    }

    static CheckPreviewWindow()
    {
        // A ZoomLevel change invalidates the window's measure, so the scaled pages are laid out
        // again.
        AffectsMeasure<CheckPreviewWindow>(ZoomLevelProperty);
    }

    public CheckPreviewWindow()
    {
        InitializeComponent();
        // Compiled bindings such as PageImages resolve against the window itself.
        DataContext = this;
    }

    /// <summary>
    /// Does nothing when Check is null. Otherwise it resets the zoom, sets the MICR flag and
    /// replaces the path and images in one tuple assignment. Exceptions are logged with their stack
    /// trace and not rethrown, so the earlier path and images stay.
    /// </summary>
    async Task RefreshCheck()
    {
        Log.Info("Refreshing check preview.");
        if (Check == null)
        {
            return;
        }
        try
        {
            Log.Info($"Preparing check preview for check #{Check.CheckNumber}.");
            ZoomLevel = DefaultZoomLevel;
            // The flag is set on the Check object before the PDF is built, so CreateCheckPDF sees
            // it set.
            Check.PrintMICRline = true;
            (PdfFilepath, PageImages) = CheckPrinter.CreateCheckPDF(Check);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            if(ex.StackTrace != null)
            {
                Log.Error(ex.StackTrace);
            }
        }
    }

    async void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        await RefreshCheck();
    }

    private void PDFPreviewControl_EnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        e.EnableDevTools = false;
        if (e is AppleWKWebViewEnvironmentRequestedEventArgs appleArgs)
        {
            appleArgs.NonPersistentDataStore = true;
            appleArgs.LimitsNavigationsToAppBoundDomains = true;
        }
    }

    /// <summary>
    /// Steps of 0.1, capped at 1.0: from 0.98 the next step gives 1.08, which is clamped to 1.0.
    /// </summary>
    async void ZoomInCommandBarButton_Click(object? sender, RoutedEventArgs e)
    {
        double nextZoom = ZoomLevel + 0.1;
        if (nextZoom > 1)
        {
            nextZoom = 1.0;
        }
        ZoomLevel = nextZoom;
    }

    /// <summary>
    /// Floor of 0.1: from 0.28 two clicks give 0.18, then 0.08, which is clamped to 0.1.
    /// </summary>
    async void ZoomOutCommandBarButton_Click(object? sender, RoutedEventArgs e)
    {
        double nextZoom = ZoomLevel - 0.1;
        if (nextZoom < 0.1)
        {
            nextZoom = 0.1;
        }
        ZoomLevel = nextZoom;
    }

    async void FitToWindowCommandBarButton_Click(object? sender, RoutedEventArgs e)
    {
        ZoomLevel = DefaultZoomLevel;
    }

    /// <summary>
    /// Returns silently without workstation info or a check, and shows an alert when no printer
    /// name is set. If the user answers no, or the server reply is not "OK", the window stays open
    /// and _printed stays false.
    /// </summary>
    async void PrintCommandBarButton_Click(object? sender, RoutedEventArgs e)
    {
        if (AppService.WorkStationInfo == null)
        {
            return;
        }
        if (Check == null)
        {
            return;
        }
        if (string.IsNullOrEmpty(AppService.WorkStationInfo.check_printer))
        {
            AlertWindow alert = new AlertWindow() { Message = "Check printer is not selected. Please select a check printer in settings, then try again." };
            await alert.ShowDialog(this);
            return;
        }
        try
        {
            PrinterService.Print(AppService.WorkStationInfo?.check_printer ?? "", PdfFilepath);
        }
        catch(Exception ex)
        {
            Log.Error($"Error occurred while printing check #{Check?.CheckNumber}");
            Log.Error(ex.Message);
        }
        finally
        {
            // Because this runs in finally, the user is asked even after a print exception and
            // decides whether the cheque is marked printed.
            ConfirmWindow confirmPrint = new ConfirmWindow();
            confirmPrint.Message = "Did the check print correctly?";
            await confirmPrint.ShowDialog(this);
            if (confirmPrint.DialogResult)
            {
                string markPrintedResult = await AuthService.CheckPrinted(AppService.UUID, Check.CheckNumber, AppService.App);
                Log.Debug(markPrintedResult);

                // Only the exact reply "OK" counts as confirmed.
                if (markPrintedResult == "OK")
                {
                    _printed = true;
                    Close();
                }
                else
                {
                    Log.Error($"Failed to mark check #{Check.CheckNumber} as printed: {markPrintedResult}");
                    AlertWindow alert = new AlertWindow() { Message = "The check printer may have printed the check, but the server did not confirm it. Please check the queue before printing again." };
                    await alert.ShowDialog(this);
                }
            }

        }
    }

    void CloseWindowCommandBarButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ScrollViewer_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(PageScrollViewer).Properties;
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }

        _isDragging = true;
        // Capturing the pointer keeps move and release events coming to the scroll viewer after
        // the pointer leaves it.
        e.Pointer.Capture(PageScrollViewer);

        // Measured against the window rather than the scrolling content, so the reference point
        // does not shift as the offset changes.
        _startPointerPosition = e.GetPosition(this);
        _startScrollOffset = PageScrollViewer.Offset;
        PageScrollViewer.Cursor = _panCursor;
        e.Handled = true;
    }

    private void ScrollViewer_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDragging)
            return;

        var currentPointer = e.GetPosition(this);
        // Start minus current makes the content follow the pointer: start X 200, current X 250 and
        // start offset 100 give delta -50 and a new X of 50.
        var delta = _startPointerPosition - currentPointer;

        double newX = _startScrollOffset.X + delta.X;
        double newY = _startScrollOffset.Y + delta.Y;

        PageScrollViewer.Offset = new Vector(newX, newY);
        PageScrollViewer.Cursor = _panCursor;
        e.Handled = true;
    }

    private void PageItemsControl_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (_isDragging)
        {
            PageItemsControl.Cursor = _panCursor;
        }
        else
        {
            PageItemsControl.Cursor = _hoverCursor;
        }
    }

    private void ScrollViewer_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDragging)
            return;

        e.Pointer.Capture(null);
        CleanupDragState();
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag when capture is taken away without a release reaching this control.
    /// </summary>
    private void ScrollViewer_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        CleanupDragState();
    }

    /// <summary>
    /// Puts the scroll viewer back to the hand cursor and clears the items control's own cursor so
    /// it takes the parent's.
    /// </summary>
    private void CleanupDragState()
    {
        _isDragging = false;
        PageScrollViewer.Cursor = _hoverCursor;
        PageItemsControl.Cursor = null;
    }

    private void CheckPreview_Closed(object? sender, EventArgs e)
    {
        // The lock is released only when the window closes without a confirmed print and a cheque
        // is present.
        if(!_printed && Check != null)
        {
            AuthService.ClearLock(AppService.UUID, Check.CheckNumber, AppService.App);
        }
    }
}
