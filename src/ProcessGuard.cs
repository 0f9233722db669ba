/*
 * Keeps one running instance by means of a named pipe. IsRunning tries to connect as a client; if
 * another instance answers, it sends FOCUS_WINDOW and returns true, or in the updater process
 * sends UPDATE_SHUTDOWN and returns false. If nobody answers, this process becomes the server
 * unless it is the updater. The server loop runs on a background task, reads one-line messages and
 * posts window actions to the UI thread, and Shutdown stops it.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using TalnoRex;

public static class ProcessGuard
{
    private const string PipeName = "com.teldevik.cashbook.singleinstance.pipe";
    /// <summary>
    /// Bounds how long one client connection may be read before the listener gives up on it.
    /// </summary>
    private static readonly TimeSpan ClientReadTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMilliseconds(250);

    private static NamedPipeServerStream _pipeServer;
    private static CancellationTokenSource _cts;

    public static bool IsRunning()
    {
        try
        {
            using (NamedPipeClientStream clientStream = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                // A 200 ms connect timeout decides whether another instance exists, and a timeout
                // or IO failure counts as no server present.
                clientStream.Connect(200);
                using (StreamWriter writer = new StreamWriter(clientStream))
                {
                    if (AppService.IsUpdaterProcess())
                    {
                        writer.WriteLine("UPDATE_SHUTDOWN");
                        writer.Flush();
                        // Returning false lets the updater keep running after it asks the existing
                        // instance to close.
                        return false;
                    }
                    else
                    {
                        writer.WriteLine("FOCUS_WINDOW");
                        writer.Flush();
                        return true;
                    }
                }
            }
        }
        catch (TimeoutException)
        {
            StartServerIfNotUpdater();
            return false;
        }
        catch (IOException)
        {
            StartServerIfNotUpdater();
            return false;
        }
    }

    private static void StartServerIfNotUpdater()
    {
        if (!AppService.IsUpdaterProcess())
        {
            StartServerListener();
        }
    }

    private static void StartServerListener()
    {
        // Construction failures should happen on startup, not inside a detached
        // task where ProcessGuard would never notice that no listener exists.
        _pipeServer = CreatePipeServer();

        _cts = new CancellationTokenSource();
        // The loop reads _cts.Token, so Shutdown can stop it through the shared _cts field.
        Task.Run(() => ListenForSubsequentInstances(_cts.Token));
    }

    private static NamedPipeServerStream CreatePipeServer()
    {
        // Only one server instance may exist under this name; the pipe is inbound only and
        // asynchronous, so waits can observe cancellation.
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    private static async Task ListenForSubsequentInstances(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _pipeServer != null)
        {
            try
            {
                await _pipeServer.WaitForConnectionAsync(token);

                // Link external shutdown with a bounded per-client read window.
                // A client that connects but sends nothing must not pin the only
                // instance of this listener in a permanent read.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // If the client is silent for 2 s, ReadLineAsync is cancelled; because the outer
                // token is not cancelled, the general catch below logs it and rebuilds the pipe.
                readCts.CancelAfter(ClientReadTimeout);

                using (var reader = new StreamReader(_pipeServer, encoding: null, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
                {
                    string message;
                    // Reads until the client closes its end, which yields null; IsRunning writes
                    // one line and then disposes its stream.
                    while ((message = await reader.ReadLineAsync(readCts.Token)) != null)
                    {
                        HandleMessage(message);
                    }
                }

                // Disconnect frees the single pipe instance so the next WaitForConnectionAsync can
                // accept another client.
                _pipeServer.Disconnect();
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Error("Single-instance pipe error, recreating listener: " + ex.Message);
                // Any other failure disposes the pipe and creates a new one after a 250 ms pause;
                // if that fails or shutdown is requested, the listener stops.
                if (!await TryRecreatePipeServer(token))
                {
                    break;
                }
            }
        }
    }

    private static void HandleMessage(string message)
    {
        if (message == "FOCUS_WINDOW")
        {
            Dispatcher.UIThread.Post(BringMainWindowToFront);
        }
        else if (message == "UPDATE_SHUTDOWN")
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Closes the window only when AppService.UpdaterProcess is set in this process;
                // otherwise the message is ignored.
                if (AppService.UpdaterProcess != null)
                {
                    CloseMainWindow();
                }
            });
        }
    }

    private static async Task<bool> TryRecreatePipeServer(CancellationToken token)
    {
        _pipeServer?.Dispose();
        _pipeServer = null;

        try
        {
            await Task.Delay(ErrorBackoff, token);
            _pipeServer = CreatePipeServer();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Could not recreate single-instance pipe: " + ex.Message);
            return false;
        }
    }

    private static void BringMainWindowToFront()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.MainWindow;
            if (window != null)
            {
                if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
                {
                    window.WindowState = Avalonia.Controls.WindowState.Normal;
                }
                window.Show();
                window.Activate();
                window.Focus();
            }
        }
    }

    private static void CloseMainWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.MainWindow;
            if (window != null)
            {
                window.Close();
            }
        }
    }

    public static void Shutdown()
    {
        _cts?.Cancel();
        // Cancelling first means any exception from the pending wait or read meets a cancelled
        // token, so the loop exits through the break branch without logging.
        _pipeServer?.Dispose();
    }
}
