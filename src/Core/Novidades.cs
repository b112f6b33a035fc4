namespace WarfaceLauncher.Core;

/// <summary>Atualizacao publicada em novidades.json.</summary>
public sealed class ItemNovidade
{
    public string tag { get; set; } = "";      // rotulo curto (ex.: "pvp")
    public string titulo { get; set; } = "";   // titulo de destaque
    public string texto { get; set; } = "";    // descricao
    public string? imagem { get; set; }        // URL ou caminho relativo da imagem do card
    public string? cor { get; set; }           // cor de fundo auxiliar (ex.: "#f06a1a")
    /// <summary>
    /// Kept as plain text and never parsed here.
    /// </summary>
    public string? data { get; set; }          // "dd/mm/aaaa"
    public string? link { get; set; }
}

public sealed class PacoteNovidades
{
    /// <summary>
    /// May be absent. cards defaults to an empty list when the JSON omits it.
    /// </summary>
    public ItemNovidade? destaque { get; set; }
    public List<ItemNovidade> cards { get; set; } = new();
}
