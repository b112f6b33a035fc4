using System.Text.Json;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

public sealed class AtualizacaoEConfigTestes
{
    // a versao do teste e a do host de testes (o assembly de entrada), por isso tudo e relativo a ela
    private static string Mais(int d)
    {
        var v = Version.Parse(AutoAtualiza.VersaoAtual);
        return new Version(v.Major, v.Minor, v.Build + d).ToString();
    }

    [Fact]
    public void Conferir_dizSeHaVersaoNova_eSeEObrigatoria()
    {
        var nova = AutoAtualiza.Conferir(new InfoLauncher { versao_atual = Mais(1), versao_minima = Mais(0) });
        Assert.True(nova.TemNova);
        Assert.False(nova.Obrigatoria);
        Assert.Equal(Mais(1), nova.Versao);

        Assert.True(AutoAtualiza.Conferir(new InfoLauncher { versao_atual = Mais(2), versao_minima = Mais(1) }).Obrigatoria);
        Assert.True(AutoAtualiza.Conferir(new InfoLauncher { versao_atual = Mais(1), obrigatorio = true }).Obrigatoria);

        foreach (var info in new[] { null, new InfoLauncher { versao_atual = " " }, new InfoLauncher { versao_atual = Mais(0) } })
        {
            var r = AutoAtualiza.Conferir(info);
            Assert.False(r.TemNova || r.Obrigatoria);
        }
    }

    [Fact]
    public void Carregar_corrigePastaAninhadaEmGameClient_eSalva()
    {
        var raiz = Path.Combine(Ambiente.Pasta, "Jogo 2022");
        var arq = Path.Combine(Path.GetDirectoryName(Config.CaminhoCache)!, "config.json");
        Assert.StartsWith(Ambiente.Pasta, arq);
        Directory.CreateDirectory(Path.Combine(raiz, "GameClient", "Bin64"));
        Directory.CreateDirectory(Path.GetDirectoryName(arq)!);
        File.WriteAllText(arq, JsonSerializer.Serialize(new Config { PastaJogo = raiz, Usuario = "ana", FecharAoJogar = true }));

        var c = Config.Carregar();
        Assert.Equal(Path.Combine(raiz, "GameClient"), c.PastaJogo);
        Assert.Equal("ana", c.Usuario);
        Assert.True(c.FecharAoJogar);
        Assert.Equal(c.PastaJogo, JsonSerializer.Deserialize<Config>(File.ReadAllText(arq))!.PastaJogo);
    }

    [Fact]
    public void NormalizaRaiz_achaAPastaQueTemBin64()
    {
        var tmp = Directory.CreateTempSubdirectory("launcher-raiz-").FullName;
        var certa = Directory.CreateDirectory(Path.Combine(tmp, "certa", "Bin64")).Parent!.FullName;
        var fora = Directory.CreateDirectory(Path.Combine(tmp, "fora", "GameClient", "Bin64")).Parent!.Parent!.FullName;
        var vazia = Directory.CreateDirectory(Path.Combine(tmp, "vazia")).FullName;

        Assert.Equal(certa, Config.NormalizaRaiz(certa));
        Assert.Equal(Path.Combine(fora, "GameClient"), Config.NormalizaRaiz(fora));
        Assert.Equal(vazia, Config.NormalizaRaiz(vazia));
        Assert.Null(Config.NormalizaRaiz(Path.Combine(tmp, "nao-existe")));
        Directory.Delete(tmp, true);
    }
}
