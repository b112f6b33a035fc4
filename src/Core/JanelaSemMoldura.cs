using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WarfaceLauncher.Core;

/// <summary>Janela sem moldura, ao maximizar, cobre a barra de tarefas. Esta
/// classe engancha WM_GETMINMAXINFO e informa ao Windows a area de trabalho (sem
/// a barra) como tamanho maximizado. Uso: chamar Corrigir(janela) no construtor.</summary>
public static class JanelaSemMoldura
{
    private const int WM_GETMINMAXINFO = 0x0024;
    private const int MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    public static void Corrigir(Window janela)
    {
        // hook exige o HWND — instala quando a janela ganha identidade nativa
        janela.SourceInitialized += (_, __) =>
        {
            // SourceInitialized is the first point where the Handle exists, so the hook cannot be
            // added earlier.
            HwndSource? fonte = HwndSource.FromHwnd(new WindowInteropHelper(janela).Handle);
            fonte?.AddHook(Gancho);
        };
    }

    private static IntPtr Gancho(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool tratado)
    {
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        try
        {
            IntPtr mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (mon == IntPtr.Zero) return IntPtr.Zero;
            // cbSize must be set before GetMonitorInfo, otherwise the call fails.
            MONITORINFO info = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(mon, ref info)) return IntPtr.Zero;

            MINMAXINFO mmi = Marshal.PtrToStructure<MINMAXINFO>(lp);
            RECT area = info.rcWork;   // area de trabalho = monitor sem barra
            RECT todo = info.rcMonitor;
            // The maximized position is relative to the monitor's origin. For example, a 40px
            // taskbar at the top gives y = 40.
            mmi.ptMaxPosition.x = area.left - todo.left;
            mmi.ptMaxPosition.y = area.top - todo.top;
            mmi.ptMaxSize.x = area.right - area.left;
            mmi.ptMaxSize.y = area.bottom - area.top;
            // tamanho minimo da janela
            mmi.ptMinTrackSize.x = 900;
            // Minimum size in pixels, enforced by Windows while resizing.
            mmi.ptMinTrackSize.y = 560;
            // Windows reads the struct back from lp, so the changes must be copied into it.
            Marshal.StructureToPtr(mmi, lp, fDeleteOld: true);
            // Marks the message as handled so the default handling does not overwrite these
            // values.
            tratado = true;
        }
        catch { /* se algo der errado, o Windows segue o padrao */ }
        return IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT
    { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT
    { public int x, y; }
    [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO
    { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO
    { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
}
