/*
 * Fetches a news package as JSON and downloads its images into a per-user local cache folder.
 * BuscarAsync saves each successfully parsed response as novidades.json, which later calls read
 * back when the fetch or parse fails. ImagemAsync names each image file by a hash of its URL, so
 * repeat calls reuse the file on disk. Both methods swallow errors and return null.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WarfaceLauncher.Core;

/// <summary>Busca as novidades (banners + RSS) e baixa/cacheia as imagens.</summary>
public static class Noticias
{
    private static string Pasta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WarfaceWelrerio", "cache");

    private static string CaminhoJson => Path.Combine(Pasta, "novidades.json");

    public static async Task<PacoteNovidades?> BuscarAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            var json = await http.GetStringAsync(url, ct);
            var pkg = JsonSerializer.Deserialize<PacoteNovidades>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A response that parses to null is returned as null, with no cache write and no cache
            // read.
            if (pkg != null)                                  // congela o último bom
            {
                Directory.CreateDirectory(Pasta);
                try { File.WriteAllText(CaminhoJson, json); } catch { }
            }
            return pkg;
        }
        catch
        {
            // Any network or parse failure lands here; a missing or unreadable cache also yields
            // null.
            try                                               // offline → último cache
            {
                if (File.Exists(CaminhoJson))
                    return JsonSerializer.Deserialize<PacoteNovidades>(File.ReadAllText(CaminhoJson),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { }
            return null;
        }
    }

    /// <summary>Baixa a imagem pra cache (por hash da URL). Retorna o caminho local, ou null se falhar.</summary>
    public static async Task<string?> ImagemAsync(HttpClient http, string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            Directory.CreateDirectory(Pasta);
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
            // Keeps the first 16 hex characters (64 bits) of the SHA-256, so the same URL always
            // maps to the same file name.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant();
            var destino = Path.Combine(Pasta, hash + ext);

            if (File.Exists(destino) && new FileInfo(destino).Length > 0)
                return destino;

            var bytes = await http.GetByteArrayAsync(url, ct);
            if (bytes.Length == 0) return null;
            // Writing to a temporary name and then moving keeps the non-empty check above from
            // accepting a half-written file; the old target is deleted first because File.Move
            // will not overwrite.
            var tmp = destino + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            if (File.Exists(destino)) File.Delete(destino);
            File.Move(tmp, destino);
            return destino;
        }
        catch { return null; }
    }
}
