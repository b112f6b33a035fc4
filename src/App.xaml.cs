using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace WarfaceLauncher;

public partial class App : Application
{
    /// <summary>
    /// The Global\ prefix puts the name in the machine-wide namespace, so one launcher is detected
    /// across all user sessions.
    /// </summary>
    private const string TRINCO = @"Global\WarfaceInstanyLauncher";
    private static Mutex? _trinco;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex is requested already owned; primeiraVez comes back false when another process
        // created this name first.
        _trinco = new Mutex(true, TRINCO, out bool primeiraVez);

        if (!primeiraVez)
        {
            TrazerOOutroParaFrente();
            // Exits before base.OnStartup runs, so this second instance never builds a window.
            Environment.Exit(0);
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws when the calling thread doesn't own the mutex, which is why failures
        // are swallowed here.
        try { _trinco?.ReleaseMutex(); } catch { /* sem dono — tudo bem */ }
        _trinco?.Dispose();
        base.OnExit(e);
    }

    // Acha a janela do launcher que já estava aberta e traz ela pra frente.
    private static void TrazerOOutroParaFrente()
    {
        try
        {
            var eu = Process.GetCurrentProcess();
            foreach (var outro in Process.GetProcessesByName(eu.ProcessName))
            {
                // Skips itself and any same-named process without a visible main window, whose
                // handle is zero.
                if (outro.Id != eu.Id && outro.MainWindowHandle != IntPtr.Zero)
                {
                    // Restores a minimized window before bringing it to the foreground.
                    ShowWindow(outro.MainWindowHandle, SW_RESTORE);
                    SetForegroundWindow(outro.MainWindowHandle);
                    break;
                }
            }
        }
        catch { /* se não conseguir trazer, paciência */ }
    }

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
