/*
 * Runs the application as a single instance. A named mutex decides whether this launch becomes the
 * main instance, or only forwards its command-line intent over a named pipe and shuts down. The
 * main instance registers the jalvitix URL scheme for the current user, queues deep links from its
 * own arguments, installs crash and exit hooks, and starts a background loop that reads one text
 * message per pipe connection and runs it on the UI thread. Queued links wait until
 * RegisterMainWindow hands them to the window. On exit, EmergencyCleanup runs once to stop Xray
 * instances, remove a route, delete temporary configs and turn off the system proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using jalvitix.Core;
using jalvitix.Services;

namespace jalvitix;

public partial class App : Application
{
    /// <summary>
    /// Created in OnStartup and held for the process lifetime; it is released only when this
    /// process created it, as recorded in _ownsMutex.
    /// </summary>
    private static Mutex? _mutex;
    /// <summary>
    /// A new server stream replaces this one on each loop iteration in StartPipeServer, so
    /// StopPipeServer disposes whichever stream is current.
    /// </summary>
    private static NamedPipeServerStream? _pipeServer;
    /// <summary>
    /// The Global\ prefix makes the mutex visible across sessions, not only the current one.
    /// </summary>
    private const string MutexName = @"Global\JalviTix_SingleInstance_Mutex";
    private const string PipeName = "JalviTix_SingleInstance_Pipe";
    /// <summary>
    /// Pipe messages that start with this prefix carry a base64 UTF-8 deep link; all other messages
    /// are matched exactly as command words.
    /// </summary>
    private const string DeepLinkPipePrefix = "DEEPLINK|";
    /// <summary>
    /// Holds links that arrive before a window is registered, and RegisterMainWindow drains them in
    /// arrival order. It is touched only from OnStartup and from Dispatcher.Invoke callbacks, so
    /// always on the UI thread.
    /// </summary>
    private readonly Queue<string> _pendingDeepLinks = new();
    private MainWindow? _mainWindow;
    /// <summary>
    /// Stays 0 until the first EmergencyCleanup call flips it to 1 with Interlocked.Exchange. It is
    /// an int because the exchange must be atomic across the several threads that can trigger
    /// cleanup.
    /// </summary>
    private static int _cleanupDone;
    private static bool _ownsMutex;
    /// <summary>
    /// Kept in a static field so the delegate passed to SetConsoleCtrlHandler is not
    /// garbage-collected while native code still holds a pointer to it.
    /// </summary>
    private static ConsoleCtrlDelegate? _consoleCtrlHandler;
    private const int CTRL_C_EVENT = 0;
    private const int CTRL_BREAK_EVENT = 1;
    private const int CTRL_CLOSE_EVENT = 2;
    private const int CTRL_LOGOFF_EVENT = 5;
    private const int CTRL_SHUTDOWN_EVENT = 6;
    private delegate bool ConsoleCtrlDelegate(int ctrlType);

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handler, bool add);

    /// <summary>
    /// The switches are checked in the order --exit, --connect-vpn, --disconnect-vpn. The first one
    /// found is forwarded to the instance that owns the pipe, and this process shuts down before
    /// the mutex, logging or telemetry are touched. Otherwise the mutex decides: a second instance
    /// forwards each deep link, or ACTIVATE if there are none, and then exits.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        var rawArgs = e?.Args ?? Array.Empty<string>();
        var deepLinks = rawArgs
            .Where(IsJalviTixDeepLink)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (rawArgs.Contains("--exit", StringComparer.OrdinalIgnoreCase))
        {
            SendMessageToExistingInstance("EXIT");
            Shutdown();
            return;
        }

        if (rawArgs.Contains("--connect-vpn", StringComparer.OrdinalIgnoreCase))
        {
            SendMessageToExistingInstance("CONNECT_VPN");
            Shutdown();
            return;
        }

        if (rawArgs.Contains("--disconnect-vpn", StringComparer.OrdinalIgnoreCase))
        {
            SendMessageToExistingInstance("DISCONNECT_VPN");
            Shutdown();
            return;
        }

        var logPath = CrashLogger.GetLogFilePath();
        Trace.WriteLine($"=== JalviTix Started === Log: {logPath}");

        var version = AppDisplayVersion.Get();
        GlitchTipClient.Init(
            "https://<glitchtip-key>@glitchtip.example/1",
            $"jalvitix@{version}",
            "production");
        GlitchTipClient.SetUser(SystemInfoService.GetDeviceId());

        // initiallyOwned is true, so ownership is granted only when createdNew reports that this
        // call created the mutex; a second launch gets false.
        _mutex = new Mutex(true, MutexName, out bool createdNew);
        _ownsMutex = createdNew;
        if (!createdNew)
        {
            if (deepLinks.Length > 0)
            {
                foreach (var deepLink in deepLinks)
                    SendDeepLinkToExistingInstance(deepLink);
            }
            else
                SendMessageToExistingInstance("ACTIVATE");

            Shutdown();
            return;
        }
        // Registration and queueing happen only in the owning instance and before the window
        // exists, so links from the arguments are held until RegisterMainWindow.
        RegisterDeepLinkProtocol();
        foreach (var deepLink in deepLinks)
            _pendingDeepLinks.Enqueue(deepLink);
        base.OnStartup(e!);

        SetupExceptionHandling();
        SetupProcessExitHandlers();
        // The pipe server starts before the window is shown. Messages that arrive in between find
        // _mainWindow null and take the null branches in StartPipeServer.
        StartPipeServer();

        var window = new MainWindow();
        window.Show();
    }

    /// <summary>
    /// Only the owner cleans up and releases the mutex. ReleaseMutex throws ApplicationException
    /// when the calling thread does not own the mutex, and that exception is swallowed. Clearing
    /// _ownsMutex stops a repeated OnExit from trying again.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsMutex)
        {
            EmergencyCleanup();
            StopPipeServer();
            try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
            _ownsMutex = false;
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Three hooks cover process exit, console close/logoff/shutdown and Windows session ending.
    /// Each calls EmergencyCleanup, and its once-only guard makes the repeated calls harmless.
    /// </summary>
    private void SetupProcessExitHandlers()
    {
        AppDomain.CurrentDomain.ProcessExit += (s, e) =>
        {
            Trace.WriteLine("[App] ProcessExit triggered");
            EmergencyCleanup();
        };

        _consoleCtrlHandler = ConsoleCtrlHandler;
        SetConsoleCtrlHandler(_consoleCtrlHandler, true);

        Microsoft.Win32.SystemEvents.SessionEnding += (s, e) =>
        {
            Trace.WriteLine($"[App] SessionEnding: {e.Reason}");
            EmergencyCleanup();
        };
    }

    /// <summary>
    /// Returning false passes the event on to the next handler in the chain, so cleanup must finish
    /// inside this call. CTRL_C and CTRL_BREAK fall through without any cleanup.
    /// </summary>
    private static bool ConsoleCtrlHandler(int ctrlType)
    {
        Trace.WriteLine($"[App] ConsoleCtrlHandler: {ctrlType}");
        switch (ctrlType)
        {
            case CTRL_CLOSE_EVENT:
            case CTRL_LOGOFF_EVENT:
            case CTRL_SHUTDOWN_EVENT:
                EmergencyCleanup();
                break;
        }
        return false;
    }

    /// <summary>
    /// Runs at most once per process. Each step has its own try/catch, so a failure in one step,
    /// such as the Xray library throwing, still lets the route, file and proxy steps run.
    /// </summary>
    private static void EmergencyCleanup()
    {
        // The instance's state is checked first, so only running instances are stopped. Errors are
        // logged and swallowed so the remaining ids still get their turn.
        void StopIfRunning(string instanceId)
        {
            try
            {
                if (!LibXrayWrapper.GetXrayState(instanceId)) return;
                var (success, error) = LibXrayWrapper.StopXray(instanceId);
                Trace.WriteLine($"[App] StopXray({instanceId}): success={success}, err={error ?? ""}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[App] StopXray({instanceId}) error: {ex.Message}");
            }
        }

        // The first caller sets the flag and goes on; any later or concurrent caller sees 1 and
        // returns at once.
        if (Interlocked.Exchange(ref _cleanupDone, 1) == 1) return;

        Trace.WriteLine("[App] Emergency cleanup started");

        try
        {
            try
            {
                StopIfRunning("vpn");
                StopIfRunning("test");
                StopIfRunning("unified");
                try
                {
                    // Also stops the instance addressed without an id, after the three named ones.
                    if (LibXrayWrapper.GetXrayState())
                        LibXrayWrapper.StopXray();
                }
                catch (Exception ex) { Trace.WriteLine($"[App] StopXray(default) error: {ex.Message}"); }
                Trace.WriteLine("[App] Xray cleanup done");
            }
            catch (Exception ex) { Trace.WriteLine($"[App] Xray cleanup error: {ex.Message}"); }

            try
            {
                var routeDelete = new ProcessStartInfo("route.exe") { Arguments = "delete 0.0.0.0 198.18.0.1", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(routeDelete);
                p?.WaitForExit(3000);
                Trace.WriteLine("[App] TUN route removed (if was present)");
            }
            catch (Exception ex) { Trace.WriteLine($"[App] TUN route remove: {ex.Message}"); }

            try
            {
                // Every .json file in server_test is removed, but in res only batch_*.json and
                // test_*.json are removed, so other files there are kept. Each delete is guarded
                // on its own, so one locked file does not stop the rest.
                var serverTestDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "res", "server_test");
                if (Directory.Exists(serverTestDir))
                {
                    foreach (var f in Directory.GetFiles(serverTestDir, "*.json"))
                    {
                        try { File.Delete(f); Trace.WriteLine($"[App] Deleted config: {Path.GetFileName(f)}"); } catch { }
                    }
                }
                var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "res");
                if (Directory.Exists(configDir))
                {
                    var batchFiles = Directory.GetFiles(configDir, "batch_*.json");
                    var testFiles = Directory.GetFiles(configDir, "test_*.json");
                    foreach (var f in batchFiles.Concat(testFiles))
                    {
                        try { File.Delete(f); Trace.WriteLine($"[App] Deleted config: {Path.GetFileName(f)}"); } catch { }
                    }
                }
                Trace.WriteLine("[App] Config files cleaned up");
            }
            catch (Exception ex) { Trace.WriteLine($"[App] Config cleanup error: {ex.Message}"); }

            try
            {
                // The key is opened writable because ProxyEnable may be reset below.
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                if (key != null)
                {
                    var enabled = key.GetValue("ProxyEnable") as int? ?? 0;
                    var server = key.GetValue("ProxyServer") as string;
                    if (enabled == 1 && !string.IsNullOrEmpty(server) && server.Contains("127.0.0.1:1090"))
                    {
                        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        SystemProxyConfigurator.Disable();
                        Trace.WriteLine("[App] System proxy disabled");
                    }
                }
            }
            catch (Exception ex) { Trace.WriteLine($"[App] Disable proxy error: {ex.Message}"); }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[App] Emergency cleanup error: {ex.Message}");
        }

        Trace.WriteLine("[App] Emergency cleanup finished");
    }

    /// <summary>
    /// All three handlers write to the crash log and send the exception to GlitchTipClient; none of
    /// them keeps the process from going down.
    /// </summary>
    private void SetupExceptionHandling()
    {
        DispatcherUnhandledException += (s, e) =>
        {
            CrashLogger.LogException(e.Exception, "UI Thread Unhandled Exception");
            GlitchTipClient.CaptureExceptionAsync(e.Exception);
            // Leaving Handled false lets WPF's default handling go on, so a UI-thread exception
            // still ends the app after it is logged.
            e.Handled = false;
        };

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                CrashLogger.LogException(ex, $"Domain Unhandled Exception (IsTerminating: {e.IsTerminating})");
                GlitchTipClient.CaptureExceptionAsync(ex);
            }
        };

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            CrashLogger.LogException(e.Exception, "Unobserved Task Exception");
            GlitchTipClient.CaptureExceptionAsync(e.Exception);
        };

        CrashLogger.LogInfo("Application started", "App");
    }

    /// <summary>
    /// Loops forever on a thread-pool thread. Each iteration creates a single-instance inbound
    /// pipe, blocks until one client connects, reads until that client closes, acts on the whole
    /// text, then disconnects and disposes before accepting the next client. UI work goes through
    /// Dispatcher.Invoke because this loop is not on the UI thread.
    /// </summary>
    private void StartPipeServer()
    {
        Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    try
                    {
                        _pipeServer = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        _pipeServer.WaitForConnection();
                        
                        using (var reader = new StreamReader(_pipeServer, leaveOpen: true))
                        {
                            // ReadToEnd returns only once the sender closes its end, so each
                            // connection carries exactly one message.
                            var message = reader.ReadToEnd();
                            
                            if (message == "ACTIVATE")
                            {
                                Dispatcher.Invoke(() => ActivateMainWindow());
                            }
                            else if (message == "CONNECT_VPN")
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    var window = _mainWindow;
                                    if (window != null)
                                    {
                                        // A window that is on screen is minimized before the VPN
                                        // command runs; a window that is already minimized or
                                        // hidden is left as it is.
                                        if (window.IsVisible && window.WindowState != WindowState.Minimized)
                                        {
                                            window.WindowState = WindowState.Minimized;
                                        }
                                        
                                        window.ConnectVpnFromJumpList();
                                    }
                                });
                            }
                            else if (message == "DISCONNECT_VPN")
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    var window = _mainWindow;
                                    if (window != null)
                                    {
                                        if (window.IsVisible && window.WindowState != WindowState.Minimized)
                                        {
                                            window.WindowState = WindowState.Minimized;
                                        }
                                        
                                        window.DisconnectVpnFromJumpList();
                                    }
                                });
                            }
                            else if (message == "EXIT")
                            {
                                // The exit runs on another task after a 300 ms delay, so this loop
                                // is not blocked by it and goes on to disconnect the pipe.
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(300);
                                    Dispatcher.Invoke(() =>
                                    {
                                        var window = _mainWindow;
                                        if (window != null)
                                            window.ExitApplication();
                                        else
                                            Shutdown();
                                    });
                                });
                            }
                            else if (TryDecodeDeepLinkMessage(message, out var deepLink))
                            {
                                // The window is brought forward first. If no window is registered
                                // yet, the link is queued for RegisterMainWindow.
                                Dispatcher.Invoke(() =>
                                {
                                    ActivateMainWindow();
                                    if (_mainWindow != null)
                                        _mainWindow.HandleDeepLink(deepLink);
                                    else
                                        _pendingDeepLinks.Enqueue(deepLink);
                                });
                            }
                        }

                        _pipeServer.Disconnect();
                        _pipeServer.Dispose();
                    }
                    catch (IOException ex) when (ex.Message.Contains("pipe has been ended") || ex.Message.Contains("The pipe has been ended"))
                    {
                        // A broken pipe is recognised by its message text. Both catch blocks
                        // dispose the stream, and the while loop goes on to create a fresh server.
                        Trace.WriteLine("[App] Pipe closed normally during shutdown");
                        _pipeServer?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException(ex, "PipeServer error");
                        _pipeServer?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException(ex, "PipeServer thread error");
            }
        });
    }

    private void StopPipeServer()
    {
        try
        {
            _pipeServer?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Connects to the local pipe with a 1-second timeout. If no instance is listening, the message
    /// is dropped and the error is only logged. Disposing the writer and client closes the
    /// connection, which ends the server's ReadToEnd.
    /// </summary>
    private static void SendMessageToExistingInstance(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(1000);
            using var writer = new StreamWriter(client);
            writer.Write(message);
            writer.Flush();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "SendMessageToExistingInstance error");
        }
    }

    private static bool IsJalviTixDeepLink(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
               string.Equals(uri.Scheme, "jalvitix", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Base64 keeps the URI text apart from the command words, because a decoded link can never be
    /// read as ACTIVATE or EXIT.
    /// </summary>
    private static string EncodeDeepLinkMessage(string deepLink)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(deepLink));
        return DeepLinkPipePrefix + encoded;
    }

    private static bool TryDecodeDeepLinkMessage(string? message, out string deepLink)
    {
        deepLink = string.Empty;
        if (string.IsNullOrWhiteSpace(message) || !message.StartsWith(DeepLinkPipePrefix, StringComparison.Ordinal))
            return false;

        try
        {
            // The text after the prefix is trimmed before it is decoded.
            var encoded = message[DeepLinkPipePrefix.Length..].Trim();
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            // The decoded text is checked again, so only absolute URIs with the jalvitix scheme
            // reach HandleDeepLink. Bad base64 returns false through the FormatException catch.
            if (!IsJalviTixDeepLink(decoded))
                return false;

            deepLink = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void SendDeepLinkToExistingInstance(string deepLink)
    {
        SendMessageToExistingInstance(EncodeDeepLinkMessage(deepLink));
    }

    /// <summary>
    /// Writes under HKCU\Software\Classes, so no machine-wide keys are touched. It runs on every
    /// start of the main instance and overwrites the command with the current executable path.
    /// Registration is skipped when ProcessPath is empty.
    /// </summary>
    private static void RegisterDeepLinkProtocol()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
                return;

            using var protocolKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jalvitix");
            protocolKey?.SetValue(string.Empty, "URL:VPN BOX Protocol");
            // The empty "URL Protocol" value is what marks the key as a URL scheme handler for
            // Windows.
            protocolKey?.SetValue("URL Protocol", string.Empty);

            using var iconKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jalvitix\DefaultIcon");
            iconKey?.SetValue(string.Empty, $"\"{exePath}\",0");

            var escapedPath = exePath.Replace("\"", "\\\"");
            using var commandKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\jalvitix\shell\open\command");
            // The shell substitutes the opened link for %1, so the new process receives it as an
            // argument and OnStartup forwards it.
            commandKey?.SetValue(string.Empty, $"\"{escapedPath}\" \"%1\"");
            Trace.WriteLine($"[App] Registered jalvitix:// protocol: {exePath}");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[App] jalvitix:// protocol registration failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Picks up Application.MainWindow when no window has been registered yet. It restores a
    /// minimized window through Win32 first, then shows it, sets it to Normal and activates it.
    /// Errors are logged rather than thrown back into the pipe loop.
    /// </summary>
    private void ActivateMainWindow()
    {
        try
        {
            if (_mainWindow == null)
                _mainWindow = MainWindow as MainWindow;
            
            if (_mainWindow != null)
            {
                // EnsureHandle creates the native handle if the window has not been shown yet, so
                // the Win32 calls always get a valid hwnd.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(_mainWindow).EnsureHandle();
                
                if (IsIconic(hwnd))
                {
                    ShowWindow(hwnd, SW_RESTORE);
                }
                
                if (!_mainWindow.IsVisible)
                    _mainWindow.Show();
                
                if (_mainWindow.WindowState == WindowState.Minimized)
                    _mainWindow.WindowState = WindowState.Normal;
                
                SetForegroundWindow(hwnd);
                _mainWindow.Activate();
                _mainWindow.Focus();
                _mainWindow.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(ex, "ActivateMainWindow error");
        }
    }

    /// <summary>
    /// Stores the window, then replays queued deep links in arrival order, so links from the
    /// command line or received before registration are not lost.
    /// </summary>
    public void RegisterMainWindow(MainWindow window)
    {
        _mainWindow = window;
        while (_pendingDeepLinks.Count > 0)
            window.HandleDeepLink(_pendingDeepLinks.Dequeue());
    }
}
