/*
 * Checks login and account reading against HttpMemoria routes. Each call tries the LAN host first
 * and falls back to the public host on the API port, so the routes that exist decide which host is
 * used and what result comes back.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

/// <summary>Entrada (Autenticacao) e leitura da conta (Conta): LAN primeiro, depois o publico.</summary>
public sealed class ContaTestes
{
    private static readonly ServidorJogo Srv = new() { host_lan = "lan", host = "publico", api = 8090 };

    [Fact]
    public async Task Entrar_pelaLan_mandaOJsonDoChangePassword()
    {
        // An empty 200 body is enough for Ok. The quote and backslash in the credentials check
        // that the JSON is escaped, and the same password goes out as both old and new.
        var http = new HttpMemoria().Servir("http://lan:8090/change_password", Array.Empty<byte>());
        var r = await Autenticacao.EntrarAsync(http.Cliente(), Srv, "ana\"x", "s\\1");

        Assert.Equal(Autenticacao.Resultado.Ok, r.Estado);
        Assert.Equal("lan", r.HostUsado);
        var corpo = JsonDocument.Parse(http.Pedidos.Single().Corpo!).RootElement;
        Assert.Equal("ana\"x", corpo.GetProperty("username").GetString());
        Assert.Equal("s\\1", corpo.GetProperty("old_password").GetString());
        Assert.Equal("s\\1", corpo.GetProperty("new_password").GetString());
    }

    [Fact]
    public async Task Entrar_senhaErrada_eHostsQueNaoRespondem()
    {
        // A 401 from the LAN maps to CredencialErrada.
        var http = new HttpMemoria().Servir("http://lan:8090/change_password", Array.Empty<byte>(), HttpStatusCode.Unauthorized);
        Assert.Equal(Autenticacao.Resultado.CredencialErrada,
            (await Autenticacao.EntrarAsync(http.Cliente(), Srv, "ana", "errada")).Estado);

        // With only the public route left, the LAN call fails as a network error and login falls
        // back to the public host.
        http.Rotas.Clear();
        http.Servir("http://publico:8090/change_password", Array.Empty<byte>());
        var r = await Autenticacao.EntrarAsync(http.Cliente(), Srv, "ana", "s");
        Assert.True(r.Ok);
        Assert.Equal("publico", r.HostUsado);

        // With no routes at all, the message carries the error of the last host tried, which is
        // the public one.
        http.Rotas.Clear();
        r = await Autenticacao.EntrarAsync(http.Cliente(), Srv, "ana", "s");
        Assert.Equal(Autenticacao.Resultado.ServidorInacessivel, r.Estado);
        Assert.Contains("sem rota: http://publico:8090/change_password", r.Mensagem);
    }

    [Fact]
    public async Task Conta_leOsPerfis_ouNullSemResposta()
    {
        // Only the public route exists, so the LAN attempt fails first. Precisao is 50 headshots /
        // 200 abates = 0.25, and classe 3 maps to Franco-atirador.
        var http = new HttpMemoria().Servir("http://publico:8090/minha_conta", Encoding.UTF8.GetBytes(
            "{\"login\":\"ana\",\"user_id\":7,\"perfis\":[{\"apelido\":\"Bala\",\"classe\":3,\"abates\":200,\"headshots\":50,\"cla\":\"Lobos\"}]}"));

        var conta = await Conta.BuscarAsync(http.Cliente(), Srv, "ana", "s");
        Assert.Equal(7, conta!.user_id);
        var p = conta.perfis.Single();
        Assert.Equal("Franco-atirador", p.NomeClasse);
        Assert.Equal(0.25, p.Precisao);
        Assert.Contains("\"password\":\"s\"", http.Pedidos.Last().Corpo);

        http.Rotas.Clear();
        Assert.Null(await Conta.BuscarAsync(http.Cliente(), Srv, "ana", "s"));
    }
}
