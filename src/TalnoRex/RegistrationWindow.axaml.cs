/*
 * Runs a registration form whose fields are Avalonia styled properties bound to the window itself.
 * Submitting first checks that a code and a name are present. It then sends them with the selected
 * printer to the registration service, trying a second product value only when the first answer is
 * "BAD_CODE". An "OK" answer reloads the workstation details and token into the shared AppService
 * state and closes the window; any other outcome leaves the window open with text in the error
 * properties. A busy flag blocks overlapping submits and drives the progress bar and the Submit
 * button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using System;

namespace TalnoRex;

public partial class RegistrationWindow : Window
{
    public static readonly StyledProperty<string> RegistrationCodeProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(RegistrationCode), string.Empty);
    public string RegistrationCode
    {
        get => GetValue(RegistrationCodeProperty);
        set
        {
            SetValue(RegistrationCodeProperty, value);
            // Setting a new code drops this field's own error. The banner message is cleared only
            // once neither field has an error, so a pending name error keeps it shown.
            SetValue(RegistrationCodeErrorProperty, string.Empty);
            if (string.IsNullOrEmpty(RegistrationCodeError) && string.IsNullOrEmpty(WorkstationNameError))
            {
                SetValue(ErrorMessageProperty, string.Empty);
            }
        }
    }

    public static readonly StyledProperty<string> RegistrationCodeErrorProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(RegistrationCodeError), string.Empty);
    public string RegistrationCodeError
    {
        get => GetValue(RegistrationCodeErrorProperty);
        set => SetValue(RegistrationCodeErrorProperty, value);
    }

    public static readonly StyledProperty<string> WorkstationNameProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(WorkstationName), string.Empty);
    public string WorkstationName
    {
        get => GetValue(WorkstationNameProperty);
        set
        {
            SetValue(WorkstationNameProperty, value);
            // Mirrors the code setter: a new name drops its own error, and the banner clears only
            // when the code error is also empty.
            SetValue(WorkstationNameErrorProperty, string.Empty);
            if (string.IsNullOrEmpty(RegistrationCodeError) && string.IsNullOrEmpty(WorkstationNameError))
            {
                SetValue(ErrorMessageProperty, string.Empty);
            }
        }
    }

    public static readonly StyledProperty<string> WorkstationNameErrorProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(WorkstationNameError), string.Empty);
    public string WorkstationNameError
    {
        get => GetValue(WorkstationNameErrorProperty);
        set => SetValue(WorkstationNameErrorProperty, value);
    }

    /// <summary>
    /// Holds the combo box selection. It stays empty when no printer is chosen, and that empty
    /// value is sent with the registration.
    /// </summary>
    public static readonly StyledProperty<string> CheckPrinterNameProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(CheckPrinterName), string.Empty);
    public string CheckPrinterName
    {
        get => GetValue(CheckPrinterNameProperty);
        set => SetValue(CheckPrinterNameProperty, value);
    }

    public static readonly StyledProperty<List<string>> PrintersProperty =
    AvaloniaProperty.Register<RegistrationWindow, List<string>>(nameof(Printers), []);
    public List<string> Printers
    {
        get => GetValue(PrintersProperty);
        set => SetValue(PrintersProperty, value);
    }

    public static readonly StyledProperty<string> ErrorMessageProperty =
    AvaloniaProperty.Register<RegistrationWindow, string>(nameof(ErrorMessage), string.Empty);
    public string ErrorMessage
    {
        get => GetValue(ErrorMessageProperty);
        set => SetValue(ErrorMessageProperty, value);
    }

    /// <summary>
    /// True while a submit is running. The progress bar shows and the Submit button is disabled
    /// through bindings on this value.
    /// </summary>
    public static readonly StyledProperty<bool> RegistrationInProgressProperty =
    AvaloniaProperty.Register<RegistrationWindow, bool>(nameof(RegistrationInProgress), false);
    public bool RegistrationInProgress
    {
        get => GetValue(RegistrationInProgressProperty);
        set => SetValue(RegistrationInProgressProperty, value);
    }

    /// <summary>
    /// Holds the last response text from the registration call. It is assigned only when a call
    /// returns, so a failed validation or a thrown error leaves any earlier value in place. "OK"
    /// makes the submit close the window.
    /// </summary>
    public string RegistrationResult = string.Empty;

    public RegistrationWindow()
    {
        InitializeComponent();
        // Lets the markup's binding paths resolve to this window's own properties.
        DataContext = this;
        // The printer list is loaded once, when the window is built.
        Printers = HardwareService.GetAvailablePrinters();
    }

    private void ViewLogsButton_Click(object sender, RoutedEventArgs e)
    {
        HardwareService.OpenTextFile(HardwareService.GetLogFilePath());
    }

    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while the first one's awaits are still pending, since this
        // handler is async void and can re-enter.
        if (RegistrationInProgress)
        {
            return;
        }
        RegistrationInProgress = true;

        // Clears all messages from the previous attempt before validating again.
        RegistrationCodeError = string.Empty;
        WorkstationNameError = string.Empty;
        ErrorMessage = string.Empty;
        // Only the first missing field is reported. With both fields empty, only the code error is
        // set.
        if (string.IsNullOrEmpty(RegistrationCode))
        {
            ErrorMessage = "Unable to register workstation, see errors below.";
            RegistrationCodeError = "A registration code is required.";
        }
        else if (string.IsNullOrEmpty(WorkstationName))
        {
            ErrorMessage = "Unable to register workstation, see errors below.";
            WorkstationNameError = "A work station name is required.";
        }
        else
        {
            try
            {
                Log.Info($"Attempting registration. UUID: {AppService.UUID}, Name: {WorkstationName}, Printer: {CheckPrinterName}");
                var response = await AuthService.RegisterWorkstation(AppService.UUID, AppService.Token, WorkstationName, RegistrationCode, CheckPrinterName, AppService.GetAppVersion(), AppKind.ATWS); // Prefer ATWS code

                // Only the exact "BAD_CODE" answer triggers the second attempt. Other answers and
                // exceptions do not.
                if (response == "BAD_CODE")
                {
                    // The code may be a CBR code, retry with that app.
                    Log.Info("Registration code rejected for ATWS. Retrying as CBR.");
                    response = await AuthService.RegisterWorkstation(AppService.UUID, AppService.Token, WorkstationName, RegistrationCode, CheckPrinterName, AppService.GetAppVersion(), AppKind.CBR);
                }

                RegistrationResult = response;
                // A "BAD_CODE" answer after the second call means the code was refused under both
                // product values.
                if (response == "BAD_CODE")
                {
                    ErrorMessage = "Unable to register workstation, see errors below.";
                    RegistrationCodeError = "The registration code is not valid.";
                }
                else if (response == "OK")
                {
                    // Registration OK. Refresh the workstation object.
                    AppService.WorkStationInfo = await AuthService.GetWorkStation(AppService.UUID);
                    // The token is fetched after the details are stored, and it replaces the token
                    // that was sent with the registration request.
                    AppService.Token = await AuthService.GetToken(AppService.UUID, AppService.App);
                }
                else
                {
                    // Any answer other than "OK" or "BAD_CODE" is logged for diagnosis and shown
                    // as a generic support message.
                    ErrorMessage = "Unable to register workstation. Please contact Ralnenia Technologies for support.";
                    Log.Error("Bad Registration response: " + response);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Log.Error("Error during workstation registration.");
                Log.Error(ex.Message);
                ErrorMessage = "Unable to register workstation. Please contact Ralnenia Technologies for support.";
            }
        }

        // Cleared before closing so that a failed attempt re-enables Submit and hides the progress
        // bar.
        RegistrationInProgress = false;

        if (RegistrationResult == "OK")
        {
            Close();
        }
    }
}
