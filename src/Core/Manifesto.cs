/*
 * Data shapes for the manifest JSON. Comparador reads p as a '/'-separated path relative to the
 * game root, s as its byte size, and h as a hash it compares without regard to case.
 */
namespace WarfaceLauncher.Core;

public sealed class Manifesto
{
    public string? versao { get; set; }
    public string? canal { get; set; }
    public long gerado_em { get; set; }
    public int total_arquivos { get; set; }
    public long total_bytes { get; set; }
    public List<ItemManifesto> arquivos { get; set; } = new();
}

public sealed class ItemManifesto
{
    public string p { get; set; }
    public long s { get; set; }
    public string h { get; set; }
}

public sealed class Espelho
{
    public string id { get; set; }
    public string nome { get; set; }
    public string @base { get; set; }
    public int prioridade { get; set; }
    public bool suporta_range { get; set; }
}
