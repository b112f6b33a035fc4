/*
 * Checks the local game files against a manifest and builds a download plan from the result. The
 * constructor loads a JSON hash cache. CompararAsync then lists the game root once, recording size
 * and last-write ticks for each relative path that Ignorar does not exclude. Next it checks the
 * manifest items in parallel. Missing files and size mismatches are flagged without reading them.
 * Other files take their hash from the cache under the key "path|size|ticks" and are hashed only
 * on a cache miss or in deep mode. SemearCache writes entries in the same key format, so a later
 * check can reuse them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace WarfaceLauncher.Core;

/// <summary>
/// Confere os arquivos locais contra o manifesto em 3 estagios baratos:
/// 1) presenca/tamanho (stat); 2) cache local de hashes por
/// (caminho, tamanho, datahora) — dispensa reler o arquivo; 3) rehash so dos
/// suspeitos.
/// </summary>
public sealed class Comparador
{
    /// <summary>
    /// Absolute root; every relative path below is computed against it.
    /// </summary>
    private readonly string _raiz;
    private readonly string _cacheArq;
    /// <summary>
    /// Maps "path|size|ticks" to a hash. The parallel loop only reads it, and it is loaded only in
    /// the constructor. Entries seeded later by SemearCache reach only instances created after
    /// that.
    /// </summary>
    private Dictionary<string, string> _cache = new();

    public Comparador(string raizJogo, string caminhoCache)
    {
        _raiz = Path.GetFullPath(raizJogo);
        _cacheArq = caminhoCache;
        CarregaCache();
    }

    private void CarregaCache()
    {
        // A missing, unreadable or corrupt cache file leaves the cache empty, which means every
        // size-matching file gets rehashed.
        try
        {
            if (File.Exists(_cacheArq))
                _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(_cacheArq)) ?? new();
        }
        catch { _cache = new(); }
    }

    /// <summary>
    /// Semeia o cache de hashes com os arquivos que acabaram de ser aplicados.
    /// Assim as proximas verificacoes nao precisam reler os arquivos so
    /// para confirmar o que acabou de ser gravado.
    /// </summary>
    public static void SemearCache(string caminhoCache, string raizJogo,
        IEnumerable<ItemManifesto> aplicados)
    {
        try
        {
            Dictionary<string, string> c = new();
            if (File.Exists(caminhoCache))
                c = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(caminhoCache)) ?? new();

            foreach (ItemManifesto it in aplicados)
            {
                // Manifest paths use '/', so they are converted to the platform separator before
                // touching the disk.
                string cam = Path.Combine(raizJogo, it.p.Replace('/', Path.DirectorySeparatorChar));
                // Applied files that are not on disk get no entry.
                if (!File.Exists(cam)) continue;
                FileInfo fi = new(cam);
                // Records the manifest hash without reading the file, under the same key format
                // used in CompararAsync. Any later write changes the ticks, so the key stops
                // matching and the file is rehashed.
                c[it.p + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks] = it.h;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(caminhoCache)!);
            // The JSON goes to a ".tmp" file first and is then moved over the cache. An exception
            // during the write leaves the old cache in place.
            string tmp = caminhoCache + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(c));
            if (File.Exists(caminhoCache)) File.Delete(caminhoCache);
            File.Move(tmp, caminhoCache);
        }
        catch { /* cache e so otimizacao */ }
    }

    /// <summary>
    /// Replaces the whole cache with the given entries, so keys not seen in this run are dropped.
    /// </summary>
    private void SalvaCache(Dictionary<string, string> novo)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cacheArq)!);
            string tmp = _cacheArq + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(novo));
            if (File.Exists(_cacheArq)) File.Delete(_cacheArq);
            File.Move(tmp, _cacheArq);
        }
        catch { /* cache e so otimizacao */ }
    }

    private static readonly HashSet<string> PastasIgnoradas = new(StringComparer.OrdinalIgnoreCase)
    {
        "logbackups", "logstatoscope", "logstatoscopededicated", "querycache",
        "profiles", "screenshots", "usersaves", ".wfupd",
    };
    private static readonly HashSet<string> ExtIgnoradas = new(StringComparer.OrdinalIgnoreCase)
    { ".log", ".bak", ".tmp", ".dmp", ".pdb" };
    private static readonly HashSet<string> ArqIgnorados = new(StringComparer.OrdinalIgnoreCase)
    { "game.log", "server.log", "server_profile.txt", "fmod.log", "game_levelloadtime.log" };

    /// <summary>
    /// Paths are '/'-separated and matched case-insensitively. "LogBackups/x.txt" is excluded by
    /// its folder, "bin/game.log" by its name and "a/b.PDB" by its extension, while "data/a.pak" is
    /// kept.
    /// </summary>
    private static bool Ignorar(string rel)
    {
        string[] partes = rel.Split('/');
        // Only directory components are checked, never the last part, so a file named "profiles"
        // is not treated as a folder.
        for (int i = 0; i < partes.Length - 1; i++)
            if (PastasIgnoradas.Contains(partes[i])) return true;
        string nome = partes[^1];
        return ArqIgnorados.Contains(nome) || ExtIgnoradas.Contains(Path.GetExtension(nome));
    }

    /// <summary>Progresso da verificacao, alimentado direto pelos workers
    /// paralelos.</summary>
    public sealed class Progresso
    {
        public int Feitos;
        public int Total;
        public string Atual = "";
    }

    /// <param name="profundo">Rehasheia todo arquivo do manifesto, ignorando o
    /// cache.</param>
    public async Task<Plano> CompararAsync(Manifesto man, bool profundo,
        IProgress<Progresso>? prog = null, CancellationToken ct = default)
    {
        System.Diagnostics.Stopwatch crono = System.Diagnostics.Stopwatch.StartNew();
        // If the root does not exist, the inventory step is skipped and every manifest item ends
        // up as Faltando.
        Plano plano = new() { Versao = man.versao, BytesTotais = man.total_bytes,
            InstalacaoNova = !Directory.Exists(_raiz) };

        // 1) inventario local via enumeracao unica
        Dictionary<string, (long, long)> local = new(StringComparer.OrdinalIgnoreCase);
        if (!plano.InstalacaoNova)
        {
            foreach (string f in Directory.EnumerateFiles(_raiz, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                // Normalised to '/' so it matches the manifest paths; the dictionary ignores case.
                string rel = Path.GetRelativePath(_raiz, f).Replace('\\', '/');
                if (Ignorar(rel)) continue;
                try
                {
                    FileInfo fi = new(f);
                    local[rel] = (fi.Length, fi.LastWriteTimeUtc.Ticks);
                }
                catch { /* sumiu durante a varredura */ }
            }
        }

        // Workers write to these at the same time, hence the concurrent collections and the
        // Interlocked counters.
        ConcurrentDictionary<string, string> novoCache = new();
        ConcurrentBag<Pendencia> pendencias = new();
        int iguais = 0, rehash = 0, feitos = 0;
        int total = man.arquivos.Count;

        // 2) estagios 2 e 3 em paralelo
        ParallelOptions opcoes = new()
        {
            CancellationToken = ct,
            MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2),
        };
        // Parallel.ForEach blocks, so it runs inside Task.Run. A cancellation throws out of the
        // await before SalvaCache, leaving the cache file untouched.
        await Task.Run(() => Parallel.ForEach(man.arquivos, opcoes, item =>
        {
            int f = Interlocked.Increment(ref feitos);
            // f counts items started, not finished. With total 450, reports go out at 200, 400 and
            // 450.
            if (prog is not null && (f % 200 == 0 || f == total))
                prog.Report(new Progresso { Feitos = f, Total = total, Atual = item.p });

            if (!local.TryGetValue(item.p, out (long s, long t) info))
            { pendencias.Add(new Pendencia { Item = item, Situacao = Situacao.Faltando }); return; }
            // A size mismatch is flagged without hashing the file.
            if (info.s != item.s)
            { pendencias.Add(new Pendencia { Item = item, Situacao = Situacao.Diferente }); return; }

            string chave = item.p + "|" + info.s + "|" + info.t;
            // Deep mode forces a null hash, so every file that reaches this point is read again.
            string? hash = profundo ? null
                : (_cache.TryGetValue(chave, out string? c) ? c : null);
            if (hash is null)
            {
                try
                {
                    hash = Blake2b.DeArquivo(
                        Path.Combine(_raiz, item.p.Replace('/', Path.DirectorySeparatorChar)), 16, ct);
                    Interlocked.Increment(ref rehash);
                }
                catch
                { pendencias.Add(new Pendencia { Item = item, Situacao = Situacao.Diferente }); return; }
            }
            // Mismatching hashes are cached too, so the same unchanged file is not reread next
            // time unless deep mode is used.
            novoCache[chave] = hash;

            if (string.Equals(hash, item.h, StringComparison.OrdinalIgnoreCase))
                Interlocked.Increment(ref iguais);
            else
                pendencias.Add(new Pendencia { Item = item, Situacao = Situacao.Diferente });
        }), ct);

        // 3) baixar os maiores primeiro
        plano.Baixar = pendencias.OrderByDescending(x => x.Item.s).ToList();
        plano.Iguais = iguais;
        plano.Rehasheados = rehash;
        // Uses the manifest sizes, not the local ones.
        plano.BytesBaixar = plano.Baixar.Sum(x => x.Item.s);
        plano.Duracao = crono.Elapsed;
        SalvaCache(new Dictionary<string, string>(novoCache));
        return plano;
    }

    /// <summary>Arquivos do disco que NAO constam no manifesto. Nao remove
    /// nada — apenas informa.</summary>
    public List<string> Extras(Manifesto man)
    {
        // Manifest paths are compared case-insensitively against '/'-normalised relative paths;
        // ignored files are never reported.
        HashSet<string> caminhos = new(man.arquivos.Select(a => a.p), StringComparer.OrdinalIgnoreCase);
        List<string> extras = new();
        if (!Directory.Exists(_raiz)) return extras;
        foreach (string f in Directory.EnumerateFiles(_raiz, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(_raiz, f).Replace('\\', '/');
            if (!Ignorar(rel) && !caminhos.Contains(rel)) extras.Add(rel);
        }
        return extras;
    }
}
