using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WarfaceLauncher.Core
{
    /// <summary>
    /// Reparo em paralelo, com retomada e múltiplos espelhos.
    ///   · arquivo entra inteiro: baixa num .parte e só depois move pro lugar
    ///   · download interrompido aproveita o que já chegou e baixa só o
    ///     pedaço que falta, via HTTP Range
    ///   · espelhos: se um falha, tenta o próximo
    ///   · conteúdo conferido por hash antes de entrar
    /// </summary>
    public sealed class Baixador
    {
        private readonly HttpClient _http;
        private readonly string _raiz;
        private readonly List<string> _bases;
        private readonly int _paralelo;

        public Baixador(HttpClient http, string raizJogo, IEnumerable<string> basesEspelhos, int paralelo = 4)
        {
            _http = http;
            // A full path makes DentroDaRaiz's prefix test compare like with like.
            _raiz = Path.GetFullPath(raizJogo);
            // Trimming trailing slashes keeps "/arquivos/" from doubling the slash.
            _bases = basesEspelhos.Select(b => b.TrimEnd('/')).ToList();
            // Parallelism is limited to 1..8, e.g. 0 becomes 1 and 16 becomes 8.
            _paralelo = Math.Clamp(paralelo, 1, 8);
        }

        public sealed class Progresso
        {
            public int Feitos, Total;
            public long BytesFeitos, BytesTotais;
            public double BytesPorSegundo;
            public TimeSpan Restante;          // quanto mais vai demorar
            public bool Medindo;               // ainda não tem dado pra estimar
            public string Arquivo = "";
        }

        public sealed class Resultado
        {
            public int Aplicados, Falhas;
            public bool Ok => Falhas == 0;
            public long BytesBaixados;
            public List<string> Erros = new();
            public List<ItemManifesto> Entraram = new();   // o que entrou na pasta do jogo
        }

        /// <summary>
        /// Velocidade por média móvel sobre uma janela de amostras — o
        /// valor instantâneo oscila demais.
        /// </summary>
        private sealed class Velocimetro
        {
            private const double JanelaSeg = 45;
            private const double MinimoSeg = 3;

            private readonly object _trava = new();
            private readonly Queue<(double t, long bytes)> _amostras = new();
            private readonly Stopwatch _crono = Stopwatch.StartNew();
            private double _suave;

            public void Registra(long bytesAcumulados)
            {
                lock (_trava)
                {
                    var agora = _crono.Elapsed.TotalSeconds;
                    _amostras.Enqueue((agora, bytesAcumulados));
                    // At least two samples always stay, even older than 45s, so a speed can still
                    // be computed after a stall.
                    while (_amostras.Count > 2 && agora - _amostras.Peek().t > JanelaSeg)
                        _amostras.Dequeue();
                }
            }

            public double PorSegundo()
            {
                lock (_trava)
                {
                    if (_amostras.Count < 2) return 0;
                    var primeira = _amostras.Peek();
                    var ultima = _amostras.Last();
                    var janela = ultima.t - primeira.t;
                    // A window under 3s returns 0, which Aviso reports as Medindo.
                    if (janela < MinimoSeg) return 0;
                    var bps = (ultima.bytes - primeira.bytes) / janela;
                    // When no new bytes arrive, 0 is returned without touching _suave, so a stall
                    // shows as measuring instead of dragging the average down.
                    if (bps <= 0) return 0;
                    // The first positive reading seeds the average. After that each reading weighs
                    // 12%, e.g. 1000 smoothed and 2000 measured gives 1000·0.88 + 2000·0.12 =
                    // 1120.
                    _suave = _suave <= 0 ? bps : _suave * 0.88 + bps * 0.12;
                    return _suave;
                }
            }
        }

        public async Task<Resultado> BaixarAsync(IReadOnlyList<Pendencia> itens,
            IProgress<Progresso>? prog = null, CancellationToken ct = default)
        {
            var total = itens.Count;
            // Totals come from the manifest sizes, not from what the server sends.
            var bytesTotais = itens.Sum(i => i.Item.s);
            var res = new Resultado();

            // The temporary folder lives under the game root, so the final File.Move normally
            // stays on the same volume as the destination.
            var tmpDir = Path.Combine(_raiz, ".wfupd", "tmp");
            Directory.CreateDirectory(tmpDir);

            long bytesConcluidos = 0;
            var emVoo = new ConcurrentDictionary<int, long>();   // bytes de cada arquivo em andamento
            int feitos = 0;
            var velocimetro = new Velocimetro();   // média móvel
            var erros = new ConcurrentBag<string>();
            var entraram = new ConcurrentBag<ItemManifesto>();   // os ARQUIVOS QUE ENTRARAM
            long aplicados = 0, falhas = 0, bytesBaixados = 0;
            string ultimoNome = "";

            // O tempo vem dos BYTES QUE FALTAM — inclusive o que está pela
            // metade dentro do .parte — dividido pela velocidade medida.
            long bytesDaRede = 0;                     // TODOS os bytes que chegaram do servidor
            var estavel = new EstimativaEstavel();

            // A velocidade é contada na REDE, não na gravação: um arquivo
            // retomado já começa com parte em disco, e isso não é velocidade.
            void Aviso()
            {
                if (prog == null) return;
                var nos = Interlocked.Read(ref bytesConcluidos) + emVoo.Values.Sum();
                // The clamp matters because a finished file's bytes are added to bytesConcluidos
                // before its emVoo entry is removed, so both can briefly count.
                if (nos > bytesTotais) nos = bytesTotais;
                velocimetro.Registra(Interlocked.Read(ref bytesDaRede));
                var bps = velocimetro.PorSegundo();
                var medindo = bps <= 0;
                var resta = medindo ? TimeSpan.Zero
                    : estavel.Ajusta(TimeSpan.FromSeconds((bytesTotais - nos) / bps));
                prog.Report(new Progresso { Feitos = Volatile.Read(ref feitos), Total = total,
                                            BytesFeitos = nos, BytesTotais = bytesTotais,
                                            BytesPorSegundo = bps, Arquivo = ultimoNome,
                                            Medindo = medindo, Restante = resta });
            }

            var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = _paralelo };
            await Parallel.ForEachAsync(
                itens.Select((p, i) => (p, i)).OrderByDescending(x => x.p.Item.s).ToList(),
                po,
                async (par, ict) =>
                {
                    var (it, idx) = par;
                    var dest = DentroDaRaiz(it.Item.p);
                    // The .parte name depends only on the path, so a later run, or the next
                    // mirror, resumes the same partial file.
                    var parte = Path.Combine(tmpDir, Sanitiza(it.Item.p) + ".parte");
                    // This is written by several tasks without a lock and shows just whichever
                    // file started last.
                    ultimoNome = it.Item.p;

                    bool ok = false;
                    string erro = "";

                    if (dest == null) erro = "caminho fora da pasta do jogo";
                    else foreach (var baseUrl in _bases)
                    {
                        // e.g. hash "ab12" and path "Bin64/x.dll" give base +
                        // "/arquivos/ab12_x.dll".
                        var url = baseUrl + "/arquivos/" + Uri.EscapeDataString(it.Item.h) + "_" + Uri.EscapeDataString(Path.GetFileName(it.Item.p));
                        try
                        {
                            await BaixarUmAsync(url, parte, it.Item.s, ict,
                                aoProgredir: lido => { emVoo[idx] = lido; Aviso(); },
                                aoLerDaRede: n   => Interlocked.Add(ref bytesDaRede, n));

                            // conferência: o hash blake2b (16 bytes) tem que bater com o do manifesto
                            var feito = Blake2b.DeArquivo(parte, 16, ict);
                            // On a mismatch the .parte is deleted so the next mirror starts from
                            // zero instead of appending to bad data.
                            if (!string.Equals(feito, it.Item.h, StringComparison.OrdinalIgnoreCase))
                            {
                                erro = "conteúdo não confere (arquivo corrompido no caminho)";
                                TentaApagar(parte);
                                continue;
                            }

                            var pai = Path.GetDirectoryName(dest);
                            if (!string.IsNullOrEmpty(pai)) Directory.CreateDirectory(pai);
                            // The destination is deleted first because File.Move without overwrite
                            // fails when the target exists.
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(parte, dest);
                            // The manifest size is counted, so a resumed file counts in full even
                            // though only part came over the network.
                            Interlocked.Add(ref bytesConcluidos, it.Item.s);
                            Interlocked.Add(ref bytesBaixados, it.Item.s);
                            Interlocked.Increment(ref aplicados);
                            entraram.Add(it.Item);
                            ok = true;
                            break;
                        }
                        catch (OperationCanceledException) when (ict.IsCancellationRequested) { throw; }
                        catch (Exception ex) { erro = ex.Message; }
                    }

                    emVoo.TryRemove(idx, out _);
                    if (!ok)
                    {
                        Interlocked.Increment(ref falhas);
                        erros.Add(it.Item.p + ": " + erro);
                    }
                    Interlocked.Increment(ref feitos);
                    Aviso();
                });

            res.Aplicados = (int)aplicados;
            res.Falhas = (int)falhas;
            res.BytesBaixados = bytesBaixados;
            res.Erros = erros.ToList();
            res.Entraram = entraram.ToList();

            // limpa o diretório temporário se ficou vazio
            TentaLimpar(tmpDir);
            return res;
        }

        /// <summary>
        /// Baixa um arquivo. Se já existe um resto parcial com tamanho igual ou
        /// menor que o esperado, continua de onde parou (HTTP Range) — e reinicia
        /// do zero se o servidor não respeitar.
        /// </summary>
        private async Task BaixarUmAsync(string url, string parte, long tamanhoEsperado,
            CancellationToken ct, Action<long> aoProgredir, Action<int> aoLerDaRede)
        {
            long jaTem = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            // A partial larger than expected cannot belong to this file, so it is discarded.
            if (jaTem > tamanhoEsperado)
            {
                TentaApagar(parte);
                jaTem = 0;
            }
            // An exactly complete partial skips the network, and the caller's hash check decides
            // whether it is kept.
            if (jaTem == tamanhoEsperado && File.Exists(parte))
            {
                aoProgredir(jaTem);        // já estava 100% em disco
                return;
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (jaTem > 0)
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(jaTem, null);

            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Resuming needs 206. A 200 carries the whole body, so the partial is dropped and the
            // stream below opens with Create.
            if (jaTem > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                // o espelho ignorou o Range e mandou arquivo inteiro — recomeça do zero
                TentaApagar(parte);
                jaTem = 0;
            }
            // An error status throws here, after a resuming partial may already have been
            // discarded.
            resp.EnsureSuccessStatusCode();

            var pai = Path.GetDirectoryName(parte);
            if (!string.IsNullOrEmpty(pai)) Directory.CreateDirectory(pai);

            using var origem = await resp.Content.ReadAsStreamAsync(ct);
            using var arq = new FileStream(parte, jaTem > 0 ? FileMode.Append : FileMode.Create,
                                           FileAccess.Write, FileShare.None, 1_048_576);

            var buf = new byte[1_048_576];
            long lido = jaTem;
            int n;
            long ultimoAviso = 0;
            while ((n = await origem.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await arq.WriteAsync(buf.AsMemory(0, n), ct);
                aoLerDaRede(n);        // bytes de REDE, antes de qualquer conta de tempo
                lido += n;
                // Progress is reported about every 1 MiB. lido starts at jaTem, so it includes
                // bytes already on disk, unlike aoLerDaRede.
                if (lido - ultimoAviso >= 1_048_576) { ultimoAviso = lido; aoProgredir(lido); }
            }
            aoProgredir(lido);
        }

        private string? DentroDaRaiz(string rel)
        {
            var cheio = Path.GetFullPath(Path.Combine(_raiz, rel.Replace('/', Path.DirectorySeparatorChar)));
            var baseDir = Path.EndsInDirectorySeparator(_raiz) ? _raiz : _raiz + Path.DirectorySeparatorChar;
            // The trailing separator keeps a sibling like "C:\Jogo2" from passing for root
            // "C:\Jogo". Paths that climb out with ".." return null.
            return cheio.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? cheio : null;
        }

        private static string Sanitiza(string rel)
        {
            var limpo = rel.Replace('/', '_').Replace('\\', '_');
            foreach (var c in Path.GetInvalidFileNameChars()) limpo = limpo.Replace(c, '_');
            // Only the last 120 characters are kept, the end that holds the file name.
            return limpo.Length > 120 ? limpo[^120..] : limpo;
        }

        private static void TentaApagar(string p)
        { try { if (File.Exists(p)) File.Delete(p); } catch { /* melhor esforço */ } }

        private static void TentaLimpar(string dir)
        {
            // The folder is removed only when empty, so leftover .parte files stay for a later
            // resume.
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch { /* melhor esforço */ }
        }
    }
}
