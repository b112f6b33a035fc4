using System.Net;
using System.Text;
using Konscious.Security.Cryptography;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

/// <summary>Conferencia (Comparador) e reparo (Baixador) de uma pasta de jogo temporaria.</summary>
public sealed class ArquivosJogoTestes : IDisposable
{
    private readonly string _tmp = Directory.CreateTempSubdirectory("launcher-").FullName;
    private string Raiz => Path.Combine(_tmp, "jogo");
    private string Cache => Path.Combine(_tmp, "hashcache.json");

    public void Dispose() => Directory.Delete(_tmp, true);

    private static ItemManifesto Item(string p, byte[] dados) => new()
    { p = p, s = dados.Length, h = Convert.ToHexString(new HMACBlake2B(128).ComputeHash(dados)).ToLowerInvariant() };

    private static Manifesto Man(params ItemManifesto[] itens) => new()
    { versao = "1", arquivos = itens.ToList(), total_bytes = itens.Sum(i => i.s) };

    private void Grava(string rel, byte[] dados)
    {
        var cam = Path.Combine(Raiz, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(cam)!);
        File.WriteAllBytes(cam, dados);
    }

    [Fact]
    public void Blake2b_DeArquivo_daOValorDeReferencia()
    {
        var arq = Path.Combine(_tmp, "abc");
        File.WriteAllText(arq, "abc");
        Assert.Equal("cf4ab791c62b8d2b2109c90275287816", Blake2b.DeArquivo(arq, 16, CancellationToken.None));
    }

    [Fact]
    public async Task Comparar_achaFaltandoEDiferente_usaOCache_eListaExtras()
    {
        var a = Encoding.UTF8.GetBytes("igual");
        var c = Encoding.UTF8.GetBytes("outro");
        var man = Man(Item("Bin64/a.dll", a), Item("Bin64/b.dll", a), Item("c.pak", c));
        Grava("Bin64/a.dll", a);
        Grava("c.pak", Encoding.UTF8.GetBytes("OUTRO"));       // mesmo tamanho, outros bytes
        Grava("extra.txt", a);
        Grava("Game.log", a);
        Grava(".wfupd/tmp/x.parte", a);

        var plano = await new Comparador(Raiz, Cache).CompararAsync(man, false);
        Assert.Equal(1, plano.Iguais);
        Assert.Equal(2, plano.Rehasheados);
        Assert.Equal(Situacao.Faltando, plano.Baixar.Single(p => p.Item.p == "Bin64/b.dll").Situacao);
        Assert.Equal(Situacao.Diferente, plano.Baixar.Single(p => p.Item.p == "c.pak").Situacao);

        var doCache = await new Comparador(Raiz, Cache).CompararAsync(man, false);
        Assert.Equal(0, doCache.Rehasheados);
        Assert.Equal(2, doCache.Baixar.Count);
        Assert.Equal(2, (await new Comparador(Raiz, Cache).CompararAsync(man, true)).Rehasheados);

        Assert.Equal(new[] { "extra.txt" }, new Comparador(Raiz, Cache).Extras(man));
    }

    [Fact]
    public async Task Baixar_trazOsArquivos_eOCacheSemeadoDispensaRehash()
    {
        var a = Encoding.UTF8.GetBytes("conteudo A");
        var b = new byte[3_000_000];
        new Random(1).NextBytes(b);
        var man = Man(Item("Bin64/a.dll", a), Item("Game/Sub/b.pak", b));
        var http = new HttpMemoria();
        foreach (var (it, dados) in new[] { (man.arquivos[0], a), (man.arquivos[1], b) })
            http.Servir("http://espelho/arquivos/" + it.h + "_" + Path.GetFileName(it.p), dados);

        var plano = await new Comparador(Raiz, Cache).CompararAsync(man, false);
        Assert.True(plano.InstalacaoNova);
        var res = await new Baixador(http.Cliente(), Raiz, new[] { "http://espelho/" }).BaixarAsync(plano.Baixar);
        Assert.Equal(2, res.Aplicados);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(Raiz, "Game", "Sub", "b.pak")));

        Comparador.SemearCache(Cache, Raiz, res.Entraram);
        var depois = await new Comparador(Raiz, Cache).CompararAsync(man, false);
        Assert.True(depois.Atualizado);
        Assert.Equal(0, depois.Rehasheados);
    }

    [Fact]
    public async Task Baixar_retomaOParte_trocaDeEspelho_eRecusaCaminhoForaDaPasta()
    {
        var a = Encoding.UTF8.GetBytes("0123456789abcdef");
        var b = Encoding.UTF8.GetBytes("espelho bom");
        var c = Encoding.UTF8.GetBytes("espelho lento");
        var man = Man(Item("Bin64/a.dll", a), Item("b.dat", b), Item("../fora.dat", b),
                      Item("c.dat", c), Item("vazio.cfg", Array.Empty<byte>()));
        var http = new HttpMemoria()
            .Servir("http://um/arquivos/" + man.arquivos[0].h + "_a.dll", a)
            .Servir("http://um/arquivos/" + man.arquivos[1].h + "_b.dat", Encoding.UTF8.GetBytes("espelho MAU"))
            .Servir("http://dois/arquivos/" + man.arquivos[1].h + "_b.dat", b)
            .Servir("http://dois/arquivos/" + man.arquivos[3].h + "_c.dat", c)
            .Servir("http://um/arquivos/" + man.arquivos[4].h + "_vazio.cfg", Array.Empty<byte>());
        http.Mudas["http://um/arquivos/" + man.arquivos[3].h + "_c.dat"] = true;   // estoura o timeout do cliente
        Grava(".wfupd/tmp/Bin64_a.dll.parte", a[..6]);           // resto de um reparo interrompido

        var pend = man.arquivos.Select(i => new Pendencia { Item = i, Situacao = Situacao.Faltando }).ToList();
        var cliente = http.Cliente();
        cliente.Timeout = TimeSpan.FromSeconds(1);
        var res = await new Baixador(cliente, Raiz, new[] { "http://um", "http://dois" }).BaixarAsync(pend);

        Assert.Equal(a, File.ReadAllBytes(Path.Combine(Raiz, "Bin64", "a.dll")));
        Assert.Equal(6, http.Pedidos.Single(p => p.Url.EndsWith("_a.dll")).Range!.Ranges.First().From);
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(Raiz, "b.dat")));
        Assert.Equal(c, File.ReadAllBytes(Path.Combine(Raiz, "c.dat")));
        Assert.Empty(File.ReadAllBytes(Path.Combine(Raiz, "vazio.cfg")));
        Assert.Equal(4, res.Aplicados);
        Assert.Equal(1, res.Falhas);
        Assert.Contains(res.Erros, e => e.StartsWith("../fora.dat"));
        Assert.False(File.Exists(Path.Combine(_tmp, "fora.dat")));
    }
}
