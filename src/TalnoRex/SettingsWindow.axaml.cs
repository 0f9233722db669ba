/*
 * Backs a workstation settings dialog whose markup binds directly to the window's own properties.
 * The constructor fills those properties from the shared workstation info and the installed
 * printer list. Save sends the name and check printer to the server. Only on success does it copy
 * them into the shared info and close; on failure it shows a modal alert and leaves the window
 * open for another try.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;

namespace TalnoRex;

/// <summary>
/// Workstation settings window
/// </summary>
public partial class SettingsWindow : Window
{
  /// <summary>
  /// Sets or gets the workstation name
  /// </summary>
  public string WorkstationName
  {
    get => GetValue(WorkstationNameProperty);
    set => SetValue(WorkstationNameProperty, value);
  }
  /// <summary>
  /// The "" default keeps bindings from seeing null before the constructor assigns a value.
  /// </summary>
  public static readonly StyledProperty<string> WorkstationNameProperty =
      AvaloniaProperty.Register<SettingsWindow, string>(nameof(WorkstationName), "");

  /// <summary>
  /// Sets or gets the check printer name
  /// </summary>
  public string CheckPrinterName
  {
    get => GetValue(CheckPrinterNameProperty);
    set => SetValue(CheckPrinterNameProperty, value);
  }
  public static readonly StyledProperty<string> CheckPrinterNameProperty =
      AvaloniaProperty.Register<SettingsWindow, string>(nameof(CheckPrinterName), "");

  /// <summary>
  /// Sets or gets the list of printers on this workstation
  /// </summary>
  public List<string> Printers
  {
    get => GetValue(PrintersProperty);
    set => SetValue(PrintersProperty, value);
  }
  public static readonly StyledProperty<List<string>> PrintersProperty =
      AvaloniaProperty.Register<SettingsWindow, List<string>>(nameof(Printers), []);

  /// <summary>
  /// "Yes" if check printing is enabled, otherwise "No"
  /// </summary>
  public string CheckPrintingEnabled
  {
    get => GetValue(CheckPrintingEnabledProperty);
    set => SetValue(CheckPrintingEnabledProperty, value);
  }
  public static readonly StyledProperty<string> CheckPrintingEnabledProperty =
      AvaloniaProperty.Register<SettingsWindow, string>(nameof(CheckPrintingEnabled), "No");

  public SettingsWindow()
  {
    InitializeComponent();

    // The markup's bindings resolve against this window; without this line the text box and combo
    // box stay empty.
    DataContext = this;

    // Assigned before CheckPrinterName, so the combo box already has its items when the selected
    // printer is set.
    Printers = HardwareService.GetAvailablePrinters();
    // With no workstation info loaded, the fields fall back to empty strings and "No".
    WorkstationName = AppService.WorkStationInfo?.name ?? string.Empty;
    CheckPrinterName = AppService.WorkStationInfo?.check_printer ?? string.Empty;
    // Shown as text only; Save neither sends nor changes this flag.
    CheckPrintingEnabled = (AppService.WorkStationInfo?.check_printer_enabled ?? false) ? "Yes" : "No";
  }

  private async void SaveButton_Click(object? sender, RoutedEventArgs e)
  {
    if (!await AuthService.UpdateWorkStationSettings(AppService.UUID, WorkstationName, CheckPrinterName))
    {
      AlertWindow alert = new AlertWindow();
      alert.Message = "Failed to save settings. Please contact Ralnenia for support, or try again.";
      await alert.ShowDialog(this);
    }
    else
    {
      // Shared info changes only after the server accepts, so it matches what was saved. When no
      // info is loaded, the update is skipped but the window still closes.
      if (AppService.WorkStationInfo is not null)
        AppService.WorkStationInfo.name = WorkstationName;
      if (AppService.WorkStationInfo is not null)
        AppService.WorkStationInfo.check_printer = CheckPrinterName;
      Close();
    }
  }

  /// <summary>
  /// Edits are discarded and the shared workstation info is left as it was.
  /// </summary>
  private void CancelButton_Click(object? sender, RoutedEventArgs e)
  {
    Close();
  }
}
