// Substituto do servidor do jogo, para rodar e experimentar o launcher: serve o documento de
// descoberta, o manifesto e o espelho dos arquivos, as novidades e a API de conta, feitos dos
// arquivos de dados/, e aceita conexoes na porta do jogo. Nao e o servidor de verdade.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using WarfaceLauncher.Core;

var app = WebApplication.CreateBuilder(new WebApplicationOptions
    { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
var cfg = app.Configuration;
var dados = Path.Combine(AppContext.BaseDirectory, "dados");
var conteudo = Path.Combine(dados, "conteudo");
var portaJogo = cfg.GetValue("PortaJogo", 5224);

// manifesto de tudo o que esta em dados/conteudo, feito uma vez na partida
var manifesto = new Manifesto { versao = cfg["VersaoConteudo"], canal = "estavel",
    gerado_em = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
var porArquivo = new Dictionary<string, string>();   // "<h>_<nome>" -> caminho
foreach (var f in Directory.EnumerateFiles(conteudo, "*", SearchOption.AllDirectories).Order())
{
    var item = new ItemManifesto { p = Path.GetRelativePath(conteudo, f).Replace('\\', '/'),
        s = new FileInfo(f).Length, h = Blake2b.DeArquivo(f, 16, CancellationToken.None) };
    manifesto.arquivos.Add(item);
    porArquivo[item.h + "_" + Path.GetFileName(f)] = f;
}
manifesto.total_arquivos = manifesto.arquivos.Count;
manifesto.total_bytes = manifesto.arquivos.Sum(a => a.s);

var contas = JsonNode.Parse(File.ReadAllText(Path.Combine(dados, "contas.json")))!.AsArray();
JsonObject? Conta(string? login, string? senha)
{
    lock (contas)
        return contas.OfType<JsonObject>().FirstOrDefault(c =>
            (string?)c["login"] == login && (string?)c["senha"] == senha);
}

string Origem(HttpRequest r) => r.Scheme + "://" + r.Host;

app.MapGet("/descoberta.json", (HttpRequest r) =>
{
    var o = Origem(r);
    var exe = Directory.Exists(Path.Combine(dados, "launcher"))
        ? Directory.EnumerateFiles(Path.Combine(dados, "launcher")).FirstOrDefault() : null;
    return Results.Json(new Descoberta
    {
        versao_api = 1,
        launcher = exe == null ? null : new InfoLauncher
        {
            versao_atual = cfg["VersaoAtual"]!, versao_minima = cfg["VersaoMinima"]!,
            url_download = o + "/launcher/" + Uri.EscapeDataString(Path.GetFileName(exe)),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe))).ToLowerInvariant(),
        },
        conteudo = new ConteudoInfo
        {
            espelhos = { new Espelho { id = "local", nome = "Espelho local", @base = o + "/espelho",
                                       prioridade = 1, suporta_range = true } },
            canais = { ["estavel"] = o + "/manifesto/estavel.json" },
        },
        jogo = new JogoInfo { servidores = { new ServidorJogo { id = "1", nome = "Servidor de testes",
            host = r.Host.Host, host_lan = "localhost", porta = portaJogo,
            api = r.Host.Port ?? (r.IsHttps ? 443 : 80) } } },
        novidades_url = o + "/novidades/novidades.json",
        aviso = LerJson<Aviso>(Path.Combine(dados, "aviso.json")),
    });
});

app.MapGet("/launcher/{nome}", (string nome) =>
{
    var f = Path.Combine(dados, "launcher", Path.GetFileName(nome));
    return File.Exists(f) ? Results.File(f, "application/octet-stream") : Results.NotFound();
});

app.MapGet("/manifesto/estavel.json", () => Results.Json(manifesto));

app.MapGet("/espelho/arquivos/{arquivo}", (string arquivo) =>
    porArquivo.TryGetValue(arquivo, out var f)
        ? Results.File(f, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound());

app.MapGet("/novidades/{**caminho}", (string caminho, HttpRequest r) =>
{
    var f = Path.GetFullPath(Path.Combine(dados, "novidades", caminho));
    if (!f.StartsWith(Path.Combine(dados, "novidades") + Path.DirectorySeparatorChar) || !File.Exists(f))
        return Results.NotFound();
    if (Path.GetExtension(f) == ".json")   // URLs absolutas voltam para este mesmo servidor
        return Results.Text(File.ReadAllText(f).Replace("{origem}", Origem(r)), "application/json");
    return Results.File(f, "image/png");
});

app.MapPost("/change_password", (TrocaSenha t) =>
{
    var c = Conta(t.username, t.old_password);
    if (c == null) return Results.Unauthorized();
    lock (contas) c["senha"] = t.new_password;
    return Results.Ok();
});

app.MapPost("/minha_conta", (Login l) =>
{
    var c = Conta(l.username, l.password);
    if (c == null) return Results.Unauthorized();
    JsonObject detalhe;
    lock (contas) { detalhe = c.DeepClone().AsObject(); }
    detalhe.Remove("senha");
    return Results.Json(detalhe);
});

// a porta do jogo: aceita e fecha, so para o launcher ver que o host responde
var jogo = TcpListener.Create(portaJogo);
jogo.Start();
_ = Task.Run(async () => { while (true) (await jogo.AcceptTcpClientAsync()).Dispose(); });

app.Run();

static T? LerJson<T>(string caminho) => File.Exists(caminho)
    ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(caminho)) : default;

record TrocaSenha(string username, string old_password, string new_password);
record Login(string username, string password);
