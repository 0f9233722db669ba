// Test helpers: starts the stub web service of stubs/ with an edited copy of its data file, and
// pumps the UI dispatcher until a window's async handler has finished.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia.Headless;
using Avalonia.Threading;
using TalnoRex;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TestApp
{
    /// <summary>
    /// The real App on the headless platform, so its resources exist without a display.
    /// </summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public static class Stub
{
    public static readonly string Root = FindRoot();
    public static readonly string Spool = Path.Combine(Path.GetTempPath(), "cashbook-test-spool");
    /// <summary>
    /// The client's own machine id, so records Start adds under it are the ones the client asks
    /// for.
    /// </summary>
    public static readonly string Uuid = HardwareService.GetSystemUuidNative();
    /// <summary>The active workstation of stubs/data.json, standing for another machine.</summary>
    public const string OtherWorkstation = "11111111-1111-1111-1111-111111111111";
    public static readonly int Port = FreePort();
    static Process? _service;

    /// <summary>
    /// Points the client at the stub service and spool, and puts stubs/ ahead of PATH with a Unix
    /// separator; ProcessExit kills any service left running.
    /// </summary>
    static Stub()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
        Environment.SetEnvironmentVariable("CASHBOOK_SERVICE_URL", $"http://127.0.0.1:{Port}/atwsAuthService.php");
        Environment.SetEnvironmentVariable("CASHBOOK_SPOOL", Spool);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static int FreePort()
    {
        // Port 0 lets the OS pick a free port; closing the listener lets the service bind it.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string FindRoot()
    {
        // Walks up from the test binaries to the folder holding stubs/.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>Restarts the service; state "active"/"inactive" adds this machine as such a workstation, null leaves it unknown.</summary>
    public static void Start(string? state = "active")
    {
        Stop();
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "data.json")))!;
        if (state != null)
        {
            // A deep copy, so setting active leaves the other workstation's record untouched.
            var ws = data["workstations"]![OtherWorkstation]!.DeepClone();
            ws["active"] = state == "active";
            data["workstations"]![Uuid] = ws;
        }
        // The edited data goes to a temp file named by CASHBOOK_STUB_DATA; stubs/data.json stays
        // as is.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, data.ToJsonString());
        var info = new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "service.py")}\" {Port}");
        info.Environment["CASHBOOK_STUB_DATA"] = file;
        _service = Process.Start(info);
        // Tries to connect up to 100 times, 50 ms apart, returning once the service accepts.
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(50); }
        }
    }

    public static void Stop()
    {
        _service?.Kill();
        // Waiting frees the port before a restart; null makes a second Stop do nothing.
        _service?.WaitForExit();
        _service = null;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Gives up after 20 seconds; each round runs queued UI jobs so async handlers go on, and
        // the last assert fails on timeout.
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.Elapsed < TimeSpan.FromSeconds(20))
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Calls a private handler by name with null event args.
    /// </summary>
    public static void Click(object window, string handler, object? sender = null) =>
        window.GetType().GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(window, new object?[] { sender, null });

    public static object? CallPrivate(Type type, string method, params object[] args) =>
        type.GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args);
}
