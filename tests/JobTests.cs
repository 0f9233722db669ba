// One test per job of the client, run against the stub web service and the stub lp/lpstat.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using TalnoRex;

public class JobTests
{
    /// <summary>
    /// Runs one full startup against the stub in the given state: "down" stops the service, null
    /// leaves this machine unknown, "active" or "inactive" adds it as such. The Shutdown calls on
    /// both sides keep one run's guard from reaching the next.
    /// </summary>
    static async Task<StartupResult> StartupAgainst(string? state)
    {
        if (state == "down") Stub.Stop(); else Stub.Start(state);
        ProcessGuard.Shutdown();
        var result = await AppService.Startup(new Progress<StartupProgressUpdate>());
        ProcessGuard.Shutdown();
        return result;
    }

    [Fact]
    public async Task Startup_ChoosesRegistrationInactiveStartOrFailed()
    {
        // Each call restarts the stub, so the four cases run in order on fresh data.
        Assert.Equal(StartupResult.RegisterWorkstation, await StartupAgainst(null));
        Assert.Equal(StartupResult.Inactive, await StartupAgainst("inactive"));
        Assert.Equal(StartupResult.Start, await StartupAgainst("active"));
        // The name comes from the other workstation's record, which Stub.Start copies under this
        // machine's id.
        Assert.Equal("Front Desk", AppService.WorkStationInfo?.name);
        Assert.Equal(StartupResult.Failed, await StartupAgainst("down"));
    }

    [AvaloniaFact]
    public async Task Splash_ShowsTheFailureMessageWhenStartupFails()
    {
        Stub.Stop();
        ProcessGuard.Shutdown();
        var splash = new SplashScreen();
        splash.Show();
        // With no service, the splash's own startup must end with the failure text; Until pumps
        // the dispatcher meanwhile.
        await Stub.Until(() => splash.StatusText.StartsWith("Failed to load application."));
        ProcessGuard.Shutdown();
    }

    [AvaloniaFact]
    public async Task Registration_RejectsEmptyFieldAndUnknownCode_ThenRegisters()
    {
        Stub.Start(null);
        // The stub knows nothing of this id, so registration is what applies.
        AppService.UUID = Stub.Uuid;
        var window = new RegistrationWindow();
        // These names come from the stub lpstat that Stub puts first on PATH.
        Assert.Equal(new[] { "check-printer", "office-laser" }, window.Printers);

        // A code but no name: the missing name is expected as a label, not in
        // RegistrationCodeError.
        window.RegistrationCode = "NO-SUCH-CODE";
        Stub.Click(window, "SubmitButton_Click");
        await Stub.Until(() => !window.RegistrationInProgress);
        Assert.Contains(window.GetLogicalDescendants().OfType<Label>(), l => l.Content as string == "A work station name is required.");

        // Name set, code empty: now the code error must show.
        window.RegistrationCode = "";
        window.WorkstationName = "Counter 2";
        Stub.Click(window, "SubmitButton_Click");
        await Stub.Until(() => !window.RegistrationInProgress);
        Assert.Equal("A registration code is required.", window.RegistrationCodeError);

        window.RegistrationCode = "NO-SUCH-CODE";
        Stub.Click(window, "SubmitButton_Click");
        await Stub.Until(() => !window.RegistrationInProgress);
        Assert.Equal("The registration code is not valid.", window.RegistrationCodeError);

        // The wait needs both the OK result and the end of the in-progress flag, so the assertions
        // below see the finished registration.
        window.RegistrationCode = "CBR-2026";
        window.CheckPrinterName = "office-laser";
        Stub.Click(window, "SubmitButton_Click");
        await Stub.Until(() => window.RegistrationResult == "OK" && !window.RegistrationInProgress);
        Assert.Equal("Counter 2", AppService.WorkStationInfo?.name);
        // This code must switch the application to CBR, not the default ATWS.
        Assert.Equal(AppKind.CBR, AppService.App);
        Assert.Matches("^[0-9a-f]{32}$", AppService.Token);
    }

    // The headless platform's launcher opens nothing, so this checks the token that goes into the URL;
    // the URL reaching xdg-open is seen when running the client under Xvfb.
    [AvaloniaFact]
    public async Task Login_FetchesAFreshTokenForThePortal()
    {
        Stub.Start();
        AppService.UUID = Stub.Uuid;
        // Emptied so the wait below can only pass on a token the login click fetched.
        AppService.Token = "";
        var window = new MainWindow();
        window.Show();
        Stub.Click(window, "LoginButton_Click");
        await Stub.Until(() => AppService.Token.Length == 32);
        Assert.Matches("^[0-9a-f]{32}$", AppService.Token);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_ListsPrintersAndStoresTheChosenOne()
    {
        Stub.Start();
        AppService.UUID = Stub.Uuid;
        // Loaded first, since the window must show the stored printer, check-printer, before any
        // change.
        AppService.WorkStationInfo = await AuthService.GetWorkStation(Stub.Uuid);
        var window = new SettingsWindow();
        Assert.Equal(new[] { "check-printer", "office-laser" }, window.Printers);
        Assert.Equal("check-printer", window.CheckPrinterName);

        window.CheckPrinterName = "office-laser";
        Stub.Click(window, "SaveButton_Click");
        // The wait checks the local copy; the assertion reads the record back from the service.
        await Stub.Until(() => AppService.WorkStationInfo!.check_printer == "office-laser");
        Assert.Equal("office-laser", (await AuthService.GetWorkStation(Stub.Uuid))!.check_printer);
    }

    [AvaloniaFact]
    public void About_ShowsWorkstationAndOpensTheLog()
    {
        var opened = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("CASHBOOK_OPENED", opened);
        // Reading a static field runs Stub's static constructor, which puts stubs/ first on PATH;
        // the opener found there is expected to write the opened path into the file
        // CASHBOOK_OPENED names.
        _ = Stub.Root;
        AppService.WorkStationInfo = new WorkStation { name = "Front Desk", county_name = "Sample County" };
        var window = new AboutWindow();
        Assert.Equal("Front Desk", window.WorkstationName);

        Stub.Click(window, "ViewLogsButton_Click");
        // The opener is a separate process, so the next line polls the file every 50 ms for up to
        // five seconds; Trim drops its line ending.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (File.ReadAllText(opened).Length == 0 && sw.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        Assert.Equal(HardwareService.GetLogFilePath(), File.ReadAllText(opened).Trim());
    }

    [AvaloniaFact]
    public async Task CheckQueue_ListsChecksSortedByNumber()
    {
        Stub.Start();
        AppService.UUID = Stub.Uuid;
        var window = new CheckQueueWindow();
        // Filled asynchronously; the three checks must come sorted by check number.
        await Stub.Until(() => window.Checks.Count == 3);
        Assert.Equal(new[] { 1001, 1002, 1003 }, window.Checks.Select(c => c.CheckNumber));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckQueue_AlertsWhenAnotherWorkstationHoldsTheCheck()
    {
        Stub.Start();
        AppService.UUID = Stub.Uuid;
        // The other workstation locks 1001 first, so opening it here meets a lock held elsewhere.
        Assert.True(await AuthService.GetLock(Stub.OtherWorkstation, 1001));
        var window = new CheckQueueWindow();
        window.Show();
        await Stub.Until(() => window.Checks.Count == 3);
        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        list.SelectedItem = window.Checks[0];
        // The list box goes in as sender, with the first check selected, as a real double tap
        // would.
        Stub.Click(window, "Check_DoubleTapped", list);
        await Stub.Until(() => window.OwnedWindows.OfType<AlertWindow>().Any());
        Assert.Contains("1001 is locked", window.OwnedWindows.OfType<AlertWindow>().Single().Message);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckPreview_ClosedUnprintedReleasesTheLock()
    {
        Stub.Start();
        AppService.UUID = Stub.Uuid;
        // This machine holds 1002 while the window is open, so the other workstation must fail to
        // take it.
        Assert.True(await AuthService.GetLock(Stub.Uuid, 1002));
        var window = new CheckPreviewWindow { Check = (await AuthService.GetCheck(Stub.Uuid, 1002))! };
        window.Show();
        Assert.False(await AuthService.GetLock(Stub.OtherWorkstation, 1002));
        window.Close();
        // Release on close goes through the dispatcher, so each of up to 100 rounds pumps it, then
        // retries the lock as the other workstation; success proves the release.
        var released = false;
        for (var i = 0; i < 100 && !released; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            released = await AuthService.GetLock(Stub.OtherWorkstation, 1002);
        }
        Assert.True(released);
    }

    [Fact]
    public async Task CheckPreview_DrawsPdfThatPrintsToLpAndLeavesTheQueue()
    {
        Stub.Start();
        var check = (await AuthService.GetCheck(Stub.Uuid, 1001))!;
        var (pdf, pages) = CheckPrinter.CreateCheckPDF(check);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);
        Assert.Single(pages);

        // Emptying the spool that CASHBOOK_SPOOL names lets one file stand for this one print.
        if (Directory.Exists(Stub.Spool)) Directory.Delete(Stub.Spool, true);
        PrinterService.Print("check-printer", pdf);
        Assert.Single(Directory.GetFiles(Stub.Spool));
        Assert.Throws<InvalidOperationException>(() => PrinterService.Print("no-such-printer", pdf));

        Assert.Equal("OK", await AuthService.CheckPrinted(Stub.Uuid, 1001));
        Assert.DoesNotContain((await AuthService.ListChecks(Stub.Uuid))!, c => c.CheckNumber == 1001);
    }

    [Fact]
    public void SecondInstance_SendsFocusWindowAndStops()
    {
        // After Shutdown the first call must find no running instance, and the second, from this
        // process, must find the first.
        ProcessGuard.Shutdown();
        Assert.False(ProcessGuard.IsRunning());
        Assert.True(ProcessGuard.IsRunning());
        ProcessGuard.Shutdown();
    }

    [Fact]
    public void CheckVisualizer_BuildsAnHtmlPageWithTheImage()
    {
        var html = CheckVisualizer.BuildImagePreviewHtml("c001001c A111A", 432, 18);
        Assert.Contains("data:image/png;base64,", html);
    }

    [Fact]
    public async Task PushDiagnostics_SendsTheLog()
    {
        Stub.Start();
        // Gives the log content to send; an unknown workstation must make the push fail.
        Log.Info("diagnostics test");
        Assert.True(await AuthService.PushDiagnostics(Stub.Uuid));
        Assert.False(await AuthService.PushDiagnostics("unknown-workstation"));
    }
}
