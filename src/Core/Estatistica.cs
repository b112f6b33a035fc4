using System.Text.Json;

namespace WarfaceLauncher.Core;

/// <summary>Estimativa de tempo restante por SESSAO: nasce no comeco de cada
/// tentativa e segura o numero exibido para ele nao oscilar a cada amostra.</summary>
public sealed class EstimativaEstavel
{
    /// <summary>
    /// MinValue marks that no sample has been shown yet.
    /// </summary>
    private TimeSpan _mostrado = TimeSpan.MinValue;
    private int _altasSeguidas;

    /// <summary>Devolve o tempo a exibir. Regras: cai ja, mas so sobe quando
    /// a alta se confirma por varias amostras seguidas — assim o numero nao
    /// sobe e desce a cada segundo.</summary>
    public TimeSpan Ajusta(TimeSpan nova)
    {
        if (_mostrado == TimeSpan.MinValue) { _mostrado = nova; return nova; }

        if (nova <= _mostrado)                       // ficou mais rapido: aceita
        {
            _mostrado = nova;
            _altasSeguidas = 0;
            return _mostrado;
        }

        // subiu: so acompanha se subir de forma consistente
        if (nova.TotalSeconds > _mostrado.TotalSeconds * 1.12)
        {
            // A rise counts only above 12% of the shown value. For example, with 100s shown, 111s
            // resets the streak and 113s counts. The third rise in a row adopts the latest value.
            if (++_altasSeguidas >= 3) { _mostrado = nova; _altasSeguidas = 0; }
            // antes disso, segura o numero anterior (nao mostra a oscilacao)
        }
        else _altasSeguidas = 0;
        return _mostrado;
    }
}

public static class Formato
{
    public static string Tempo(TimeSpan t)
    {
        if (t.TotalSeconds < 1) return "menos de 1s";
        // Uses truncated TotalHours, so whole days are folded into hours.
        int h = (int)t.TotalHours;
        if (h > 0) return h + "h " + t.Minutes + "m " + t.Seconds + "s";
        if (t.Minutes > 0) return t.Minutes + "m " + t.Seconds + "s";
        return t.Seconds + "s";
    }

    /// <summary>Tempo restante com resolucao proporcional ao prazo, para o
    /// numero nao girar a cada segundo.</summary>
    public static string TempoEstimado(TimeSpan t)
    {
        double s = t.TotalSeconds;
        if (s < 10)   return "menos de 10s";
        // Steps of 5s, for example 47s shows as "45s". Math.Round rounds halves to even, so 12.5s
        // shows as "10s".
        if (s < 60)   return (int)(Math.Round(s / 5) * 5) + "s";
        // Steps of 10s, for example 437s becomes 440 and shows as "7m 20s".
        if (s < 600)  { int v = (int)(Math.Round(s / 10) * 10); return (v / 60) + "m " + (v % 60) + "s"; }
        if (s < 3600) return (int)Math.Round(s / 60) + " min";
        // Whole minutes, for example 3725s becomes 62 and shows as "1h 2m".
        int m = (int)Math.Round(s / 60); return (m / 60) + "h " + (m % 60) + "m";
    }

    public static string Bytes(long n)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = n;
        int i = 0;
        // Divides by 1024 up to TB, for example 1536 shows as "1.5 KB". Abs lets negative values
        // scale too.
        while (Math.Abs(v) >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return v.ToString("0.#") + " " + u[i];
    }
}
public sealed class InfoLauncher
{
    public string versao_minima { get; set; }
    public string versao_atual { get; set; }
    public string url_download { get; set; }
    public string sha256 { get; set; }
    public bool obrigatorio { get; set; }
}

public sealed class ServidorJogo
{
    public string id { get; set; }
    public string nome { get; set; }
    public string host { get; set; }
    public string host_lan { get; set; }
    public int porta { get; set; }
    public int api { get; set; }
}

public sealed class Aviso
{
    public bool ativo { get; set; }
    public string texto { get; set; }
    public string nivel { get; set; }
}

public sealed class Descoberta
{
    public int versao_api { get; set; }
    public InfoLauncher? launcher { get; set; }
    public ConteudoInfo? conteudo { get; set; }
    public JogoInfo? jogo { get; set; }
    public string? novidades_url { get; set; }
    public Aviso? aviso { get; set; }
}

public sealed class ConteudoInfo
{
    public List<Espelho> espelhos { get; set; } = new();
    public Dictionary<string, string> canais { get; set; } = new();
    public InstalacaoCompleta? instalacao_completa { get; set; }
}

public sealed class InstalacaoCompleta
{
    public string url { get; set; }
    public long bytes { get; set; }
    public bool suporta_range { get; set; }
}

public sealed class JogoInfo
{
    public List<ServidorJogo> servidores { get; set; } = new();
}
public sealed class Pendencia
{
    public ItemManifesto Item { get; set; }
    public Situacao Situacao { get; set; }
}

public sealed class Plano
{
    public string? Versao { get; set; }
    public bool InstalacaoNova { get; set; }
    public List<Pendencia> Baixar { get; set; } = new();
    public int Iguais { get; set; }
    public long BytesBaixar { get; set; }
    public long BytesTotais { get; set; }
    public TimeSpan Duracao { get; set; }
    public int Rehasheados { get; set; }
    public bool Atualizado => Baixar.Count == 0;
}
