using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;

namespace WarfaceLauncher.Testes;

/// <summary>Servidor HTTP em memoria para os testes: responde por URL, honra Range
/// (206 com o pedaco pedido) e anota cada pedido. URL sem rota falha como rede fora;
/// URL muda nunca responde (ate o timeout do cliente).</summary>
public sealed class HttpMemoria : HttpMessageHandler
{
    public readonly ConcurrentDictionary<string, (HttpStatusCode Codigo, byte[] Corpo)> Rotas = new();
    public readonly ConcurrentQueue<(string Url, RangeHeaderValue? Range, string? Corpo)> Pedidos = new();
    public readonly ConcurrentDictionary<string, bool> Mudas = new();

    public HttpMemoria Servir(string url, byte[] corpo, HttpStatusCode codigo = HttpStatusCode.OK)
    { Rotas[url] = (codigo, corpo); return this; }

    public HttpClient Cliente() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var url = req.RequestUri!.ToString();
        var enviado = req.Content == null ? null : await req.Content.ReadAsStringAsync(ct);
        Pedidos.Enqueue((url, req.Headers.Range, enviado));
        if (Mudas.ContainsKey(url)) await Task.Delay(Timeout.Infinite, ct);
        if (!Rotas.TryGetValue(url, out var r)) throw new HttpRequestException("sem rota: " + url);

        var de = req.Headers.Range?.Ranges.First().From;
        if (r.Codigo == HttpStatusCode.OK && de is long inicio && inicio < r.Corpo.Length)
            return new HttpResponseMessage(HttpStatusCode.PartialContent)
            { Content = new ByteArrayContent(r.Corpo[(int)inicio..]) };
        return new HttpResponseMessage(r.Codigo) { Content = new ByteArrayContent(r.Corpo) };
    }
}
