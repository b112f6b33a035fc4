/*
 * Checks that HostBomAsync picks the LAN host when a TCP connection to it on porta succeeds, and
 * the public host otherwise.
 */
using System.Net;
using System.Net.Sockets;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

public sealed class ResolvedorTestes
{
    [Fact]
    public async Task HostBom_lanQuandoAtende_senaoOPublico()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        var srv = new ServidorJogo { host_lan = "127.0.0.1", host = "publico.invalid",
                                     porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port };
        Assert.Equal("127.0.0.1", await Resolvedor.HostBomAsync(srv));

        ouvinte.Stop();
        Assert.Equal("publico.invalid", await Resolvedor.HostBomAsync(srv));
    }
}
