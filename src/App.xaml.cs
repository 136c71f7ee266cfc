/*
 * Runs Fenster as a single-instance tray app. At startup it turns the command-line flags into a
 * command string. If another process already holds the named mutex, it forwards that command, or
 * "show", over a named pipe and exits. The first instance builds the host window, a tray icon with
 * a context menu, and a background pipe server. Tray actions and piped commands both end in the
 * window's HandleExternalCommand, and after each one the tray's auto-hide check mark is re-read
 * from the window. On exit it restores desktop icons, removes the tray icon, cancels the pipe
 * server and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Fenster;

public class App : Application
{
    private const string SingleInstanceMutexName = "Fenster.SingleInstance";
    private const string CommandPipeName = "Fenster.CommandPipe";

    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex. ReleaseMutex may only be called by the owning
    /// thread, so a second instance must never reach that call.
    /// </summary>
    private bool _ownsSingleInstanceMutex;
    private CancellationTokenSource? _commandServerCancellationTokenSource;
    private Forms.NotifyIcon? _trayIcon;
    private MainWindow? _hostWindow;
    private Forms.ToolStripMenuItem? _autoHideDesktopIconsMenuItem;

    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var command = ParseStartupCommand(e.Args);

        // Requesting initial ownership together with the out flag means ownership is granted only
        // when this call created the mutex. An already existing mutex is not acquired.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
        _ownsSingleInstanceMutex = isFirstInstance;

        if (!isFirstInstance)
        {
            // The running instance gets the parsed command. With no recognised flag it gets
            // "show".
            SendCommandToExistingInstance(command ?? "show");
            Shutdown();
            return;
        }

        base.OnStartup(e);

        _hostWindow = new MainWindow();
        MainWindow = _hostWindow;
        _hostWindow.InitializeHost();

        // The host window is made visible here only when a debugger is attached.
        if (Debugger.IsAttached)
        {
            _hostWindow.Show();
        }

        InitializeTrayIcon();
        StartCommandServer();

        // BeginInvoke queues the command, so it runs after OnStartup returns and the dispatcher
        // starts processing.
        if (!string.IsNullOrWhiteSpace(command))
        {
            _hostWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                _hostWindow.HandleExternalCommand(command);
                SyncTrayState();
            }));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Desktop icons are restored first, while the host window still exists and before the tray
        // and pipe are torn down.
        _hostWindow?.RestoreDesktopIconsForShutdown();

        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        // Cancelling makes the pending WaitForConnectionAsync or ReadToEndAsync throw
        // OperationCanceledException, which breaks the server loop.
        _commandServerCancellationTokenSource?.Cancel();
        _commandServerCancellationTokenSource?.Dispose();

        if (_ownsSingleInstanceMutex)
        {
            _singleInstanceMutex?.ReleaseMutex();
            _ownsSingleInstanceMutex = false;
        }

        _singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }

    private void StartCommandServer()
    {
        _commandServerCancellationTokenSource = new CancellationTokenSource();
        var token = _commandServerCancellationTokenSource.Token;

        // Each pass creates a fresh single-instance inbound pipe, accepts one client, reads one
        // command and disposes the pipe before looping.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        CommandPipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(token);

                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // Reads until the client closes its end, so one connection carries exactly one
                    // whole command.
                    var command = await reader.ReadToEndAsync(token);

                    if (!string.IsNullOrWhiteSpace(command))
                    {
                        // Invoke blocks the pipe loop until the UI thread has handled the command.
                        // Commands are therefore processed one at a time, in arrival order.
                        Dispatcher.Invoke(() =>
                        {
                            if (MainWindow is MainWindow mainWindow)
                            {
                                mainWindow.HandleExternalCommand(command.Trim());
                                SyncTrayState();
                            }
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                }
            }
        }, token);
    }

    private static void SendCommandToExistingInstance(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", CommandPipeName, PipeDirection.Out);
            // Waits up to 1200 ms for the server. On timeout or any other failure the command is
            // silently dropped.
            client.Connect(1200);

            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.Write(command);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first recognised flag, and the argument after it is taken as a path. For
    /// example, ["--new-fenster", "D:\\x"] gives "new-fenster|D:\\x", while ["--new-fenster"] alone
    /// gives "new-fenster". Unrecognised arguments are skipped, and null means no command.
    /// </summary>
    private static string? ParseStartupCommand(IReadOnlyList<string> args)
    {
        for (var index = 0; index < args.Count; index++)
        {
            var argument = args[index];

            if (string.Equals(argument, "--new-fenster", StringComparison.OrdinalIgnoreCase))
            {
                var path = index + 1 < args.Count ? args[index + 1] : string.Empty;
                return string.IsNullOrWhiteSpace(path) ? "new-fenster" : $"new-fenster|{path}";
            }

            if (string.Equals(argument, "--new-folder-fenster", StringComparison.OrdinalIgnoreCase))
            {
                var path = index + 1 < args.Count ? args[index + 1] : string.Empty;
                return string.IsNullOrWhiteSpace(path) ? "new-folder-fenster" : $"new-folder-fenster|{path}";
            }

            if (string.Equals(argument, "--auto-hide-desktop-icons", StringComparison.OrdinalIgnoreCase))
            {
                return "auto-hide-desktop-icons";
            }
        }

        return null;
    }

    private void InitializeTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("New Fenster", null, (_, _) => DispatchHostCommand("new-fenster"));
        menu.Items.Add("New Folder Fenster", null, (_, _) => DispatchHostCommand("new-folder-fenster"));
        menu.Items.Add(new Forms.ToolStripSeparator());

        var viewMenu = new Forms.ToolStripMenuItem("View");
        _autoHideDesktopIconsMenuItem = new Forms.ToolStripMenuItem("Auto-hide Desktop Icons")
        {
            CheckOnClick = true,
            Checked = _hostWindow?.GetAutoHideDesktopIcons() == true
        };
        // CheckedChanged fires both on a user click and when SyncTrayState assigns Checked. In the
        // second case it just writes the same value back to the window.
        _autoHideDesktopIconsMenuItem.CheckedChanged += (_, _) =>
        {
            if (_autoHideDesktopIconsMenuItem is null)
            {
                return;
            }

            Dispatcher.Invoke(() =>
            {
                _hostWindow?.SetAutoHideDesktopIcons(_autoHideDesktopIconsMenuItem.Checked);
            });
        };
        viewMenu.DropDownItems.Add(_autoHideDesktopIconsMenuItem);
        menu.Items.Add(viewMenu);

        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit Fenster", null, (_, _) => Shutdown());

        _trayIcon = new Forms.NotifyIcon
        {
            Text = "Fenster",
            Visible = true,
            ContextMenuStrip = menu,
            Icon = LoadTrayIcon()
        };
        _trayIcon.DoubleClick += (_, _) => DispatchHostCommand("new-fenster");
    }

    private Icon LoadTrayIcon()
    {
        // The icon is looked up next to the executable. If the file is missing, the stock
        // application icon is used instead.
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fenster.ico");
        if (File.Exists(icoPath))
        {
            return new Icon(icoPath);
        }

        return SystemIcons.Application;
    }

    /// <summary>
    /// Runs the command on the WPF dispatcher and returns only after it finishes. The tray check
    /// mark is then resynced, because a command may change the auto-hide setting.
    /// </summary>
    private void DispatchHostCommand(string command)
    {
        Dispatcher.Invoke(() =>
        {
            _hostWindow?.HandleExternalCommand(command);
            SyncTrayState();
        });
    }

    private void SyncTrayState()
    {
        if (_autoHideDesktopIconsMenuItem is null || _hostWindow is null)
        {
            return;
        }

        // Mirrors the window's setting so the menu stays correct after changes made through
        // commands.
        _autoHideDesktopIconsMenuItem.Checked = _hostWindow.GetAutoHideDesktopIcons();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            e.Exception.ToString(),
            "Fenster Unhandled Exception",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box
        // closes.
        e.Handled = true;
    }

    /// <summary>
    /// Exceptions at this level cannot be marked handled, so this only reports the error before the
    /// process terminates.
    /// </summary>
    private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            e.ExceptionObject?.ToString() ?? "Unknown unhandled exception.",
            "Fenster Fatal Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
