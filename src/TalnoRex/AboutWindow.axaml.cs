/*
 * Backs an information window whose four string properties are filled once in the constructor from
 * AppService and shown through bindings to the window itself. Missing workstation details fall
 * back to placeholder text, and the two click handlers open the log file or close the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalnoRex;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Each property defaults to an empty string, so its bound label shows nothing until the
    /// constructor assigns a value.
    /// </summary>
    public static readonly StyledProperty<string> WorkstationNameProperty =
        AvaloniaProperty.Register<AboutWindow, string>(nameof(WorkstationName), "");
    
    public static readonly StyledProperty<string> WorkstationCountyProperty =
        AvaloniaProperty.Register<AboutWindow, string>(nameof(WorkstationCounty), "");
    public string WorkstationName
    {
        get => GetValue(WorkstationNameProperty);
        set => SetValue(WorkstationNameProperty, value);
    }
    public string WorkstationCounty
    {
        get => GetValue(WorkstationCountyProperty);
        set => SetValue(WorkstationCountyProperty, value);
    }

    public static readonly StyledProperty<string> VersionProperty =
        AvaloniaProperty.Register<AboutWindow, string>(nameof(Version), "");
    
    public static readonly StyledProperty<string> ProductProperty =
        AvaloniaProperty.Register<AboutWindow, string>(nameof(Product), "");
    
    public string Version
    {
        get => GetValue(VersionProperty);
        set => SetValue(VersionProperty, value);
    }

    public string Product
    {
        get => GetValue(ProductProperty);
        set => SetValue(ProductProperty, value);
    }

    public AboutWindow()
    {
        InitializeComponent();
        
        // The bindings resolve against the window itself, so each property set below updates its
        // label through change notification.
        DataContext = this;
        
        // The null-conditional covers a missing WorkStationInfo, and ?? also covers a null field
        // within it, so either case shows the placeholder.
        WorkstationName = AppService.WorkStationInfo?.name ?? "Unregistered Workstation";
        WorkstationCounty = AppService.WorkStationInfo?.county_name ?? "Unknown County";
        Version = AppService.GetAppVersion().ToString();
        Product = AppService.GetAppProductName();
    }
    
    private void ViewLogsButton_Click(object? sender, RoutedEventArgs e)
    {
        HardwareService.OpenTextFile(HardwareService.GetLogFilePath());
    }
    
    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
