/*
 * Chooses the address for a game server: the LAN host if a TCP connect to it succeeds within 700
 * ms, otherwise the public host.
 */
using System.Net.Sockets;

namespace WarfaceLauncher.Core;

public static class Resolvedor
{
    public static async Task<string> HostBomAsync(ServidorJogo srv)
    {
        var porta = srv.porta > 0 ? srv.porta : 5224;
        var bom = !string.IsNullOrWhiteSpace(srv.host_lan) &&
                  await AtendeAsync(srv.host_lan, porta, 700);
        return bom ? srv.host_lan! : (srv.host ?? srv.host_lan ?? "");
    }

    private static async Task<bool> AtendeAsync(string host, int porta, int ms)
    {
        try
        {
            using var c = new TcpClient();
            var conecta = c.ConnectAsync(host, porta);
            // If the delay finishes first, the probe counts as failed.
            if (await Task.WhenAny(conecta, Task.Delay(ms)) != conecta) return false;
            await conecta;
            return c.Connected;
        }
        catch { return false; }
    }
}
