/*
 * Exercises the news feed and image fetches through HttpMemoria. A successful feed is stored, so a
 * later call still returns it when the server fails. An image is downloaded once into a file under
 * Ambiente.Pasta and then served from that file.
 */
using System.Text;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

public sealed class NoticiasTestes
{
    /// <summary>
    /// Reads Ambiente.Pasta before every test so it is evaluated first.
    /// </summary>
    public NoticiasTestes() => _ = Ambiente.Pasta;

    [Fact]
    public async Task Buscar_guardaOPacote_eDevolveACopiaQuandoOServidorCai()
    {
        var http = new HttpMemoria().Servir("http://srv/novidades.json", Encoding.UTF8.GetBytes(
            "{\"destaque\":{\"titulo\":\"Temporada\"},\"cards\":[{\"tag\":\"pvp\",\"titulo\":\"Novo mapa\",\"imagem\":\"img/a.png\"}]}"));

        var vivo = await Noticias.BuscarAsync(http.Cliente(), "http://srv/novidades.json", default);
        Assert.Equal("Temporada", vivo!.destaque!.titulo);
        Assert.Equal("img/a.png", vivo.cards.Single().imagem);

        http.Rotas.Clear();
        var guardado = await Noticias.BuscarAsync(http.Cliente(), "http://srv/novidades.json", default);
        Assert.Equal("Novo mapa", guardado!.cards.Single().titulo);
    }

    [Fact]
    public async Task Imagem_baixaUmaVez_eDepoisServeDoCache()
    {
        var png = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
        // The query string ?v=2 stays in the URL, yet the cached file still ends in .png. A single
        // recorded request proves the second call came from the cache.
        var http = new HttpMemoria().Servir("http://srv/img/capa.png?v=2", png);

        var primeira = await Noticias.ImagemAsync(http.Cliente(), "http://srv/img/capa.png?v=2", default);
        var segunda = await Noticias.ImagemAsync(http.Cliente(), "http://srv/img/capa.png?v=2", default);
        Assert.Equal(primeira, segunda);
        Assert.StartsWith(Ambiente.Pasta, primeira);
        Assert.EndsWith(".png", primeira);
        Assert.Equal(png, File.ReadAllBytes(primeira!));
        Assert.Single(http.Pedidos);
        Assert.Null(await Noticias.ImagemAsync(http.Cliente(), "", default));
    }
}
