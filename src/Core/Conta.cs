/*
 * Fetches the player's account and profiles by POSTing the login and password as JSON to
 * /minha_conta. It tries the LAN host and then the public one, and returns the first successful
 * response deserialised, or null. PerfilConta and DetalheConta are the response shapes.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WarfaceLauncher.Core;

/// <summary>Dados de um perfil (boneco) do jogador, vindos do servidor.</summary>
public sealed class PerfilConta
{
    public long profile_id { get; set; }
    public string apelido { get; set; } = "";
    public int experiencia { get; set; }
    public int classe { get; set; }           // 0 Fuzileiro · 1 Medico · 2 Engenheiro · 3 Franco-atirador
    public int gp { get; set; }
    public int kredits { get; set; }
    public int coroas { get; set; }
    public long visto_em { get; set; }
    public int patrocinio { get; set; }
    public int itens { get; set; }
    public int conquistas { get; set; }

    // Estatisticas (vem do mesmo endpoint /minha_conta)
    public int abates { get; set; }
    public int headshots { get; set; }
    public int maestria_max { get; set; }
    public int armas_usadas { get; set; }
    public string? cla { get; set; }
    public int cla_cargo { get; set; }
    public int cla_pontos { get; set; }
    public int missoes_liberadas { get; set; }
    public int classes_liberadas { get; set; }

    /// <summary>
    /// Headshots per kill, for example 50 headshots over 200 kills gives 0.25; zero kills gives 0
    /// instead of dividing by zero.
    /// </summary>
    public double Precisao => abates > 0 ? (double)headshots / abates : 0;
    /// <summary>
    /// Unknown codes fall back to "Classe " plus the number, for example "Classe 7".
    /// </summary>
    public string NomeClasse => classe switch
    {
        0 => "Fuzileiro", 1 => "Médico", 2 => "Engenheiro", 3 => "Franco-atirador",
        _ => "Classe " + classe,
    };
}

public sealed class DetalheConta
{
    public string login { get; set; } = "";
    public long user_id { get; set; }
    public int permissao { get; set; }
    public List<PerfilConta> perfis { get; set; } = new();
}

/// <summary>Le a conta e os perfis (bonecos) do jogador no servidor, tentando
/// o endereco de LAN antes do publico.</summary>
public static class Conta
{
    public static async Task<DetalheConta?> BuscarAsync(HttpClient http, ServidorJogo srv,
        string login, string senha, CancellationToken ct = default)
    {
        // Blank hosts are skipped; with no hosts configured the method returns null at once.
        List<string> addrs = new();
        if (!string.IsNullOrWhiteSpace(srv.host_lan)) addrs.Add(srv.host_lan);
        if (!string.IsNullOrWhiteSpace(srv.host)) addrs.Add(srv.host);
        foreach (string host in addrs)
        {
            // Timeouts, network errors and bad JSON move on to the next host. A cancellation from
            // the caller fails the exception filter and propagates.
            try
            {
                // Plain HTTP; the port is api when positive, otherwise 8090.
                string url = "http://" + host + ":" + (srv.api > 0 ? srv.api : 8090) + "/minha_conta";
                string body = "{\"username\":" + Txt(login) + ",\"password\":" + Txt(senha) + "}";
                using HttpRequestMessage req = new(HttpMethod.Post, url)
                { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each host gets 8 seconds, still linked to the caller's token.
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                using HttpResponseMessage resp = await http.SendAsync(req, cts.Token);
                // A non-success status also falls through to the next host.
                if (!resp.IsSuccessStatusCode) continue;
                string json = await resp.Content.ReadAsStringAsync(cts.Token);
                return JsonSerializer.Deserialize<DetalheConta>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch when (!ct.IsCancellationRequested) { /* servidor offline/nao alcancado: tenta o seguinte */ }
        }
        return null;
    }

    /// <summary>
    /// Quotes the value, escapes '"' and '\' and turns control characters into spaces. For example,
    /// a"b becomes "a\"b", and null becomes "".
    /// </summary>
    private static string Txt(string? v)
    {
        StringBuilder sb = new("\"");
        string s = v ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append(' ');
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}
