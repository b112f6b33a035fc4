using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WarfaceLauncher.Core
{
    /// <summary>
    /// Atualiza o próprio launcher sem instalador.
    ///
    /// O exe é portátil, então trocar é trocar o arquivo. Um exe rodando
    /// não pode ser sobrescrito, mas pode ser renomeado.
    /// Por isso: baixa do lado com nome .novo, renomeia o atual para .old,
    /// promove o novo, se reabre e morre. No próximo start limpa os .old.
    /// </summary>
    public static class AutoAtualiza
    {
        /// <summary>Versão do binário em três partes.</summary>
        public static string VersaoAtual
        {
            get
            {
                // Without an entry-assembly version this reports "0.0.0", so any published version
                // compares as newer.
                var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
                return v.ToString(3);   // 2.0.0
            }
        }

        /// <summary>Apaga .old deixados por uma atualização anterior (o próprio processo não pode).</summary>
        public static void LimpaSobras()
        {
            try
            {
                var dir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
                if (dir == "") return;
                foreach (var f in Directory.EnumerateFiles(dir, "*.old"))
                { try { File.Delete(f); } catch { /* ainda em uso: na próxima passagem */ } }
            }
            catch { }
        }

        private static bool Maior(string a, string b)
        {
            // If either side does not parse, the result is false, so a malformed version never
            // offers an update or makes one mandatory.
            if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)) return va > vb;
            return false;
        }

        public sealed class Resultado
        {
            public bool TemNova;
            public bool Obrigatoria;
            public string Versao = "";
            public string Erro = "";
        }

        public static Resultado Conferir(InfoLauncher? info)
        {
            var r = new Resultado();
            // Null info or a blank versao_atual returns all defaults: no update, not mandatory.
            if (info == null || string.IsNullOrWhiteSpace(info.versao_atual)) return r;
            r.Versao = info.versao_atual;
            r.TemNova = Maior(info.versao_atual, VersaoAtual);
            // obrigatória = o 'info' JÁ avisa que não abre assim, ou o launcher
            // vê que a versão instalada é mais velha que o mínimo
            r.Obrigatoria = info.obrigatorio
                || (!string.IsNullOrWhiteSpace(info.versao_minima) && Maior(info.versao_minima, VersaoAtual));
            return r;
        }

        /// <summary>
        /// Baixa, confere o SHA-256 (se o 'info' trouxer) e troca o executável.
        /// Retorna uma mensagem de erro se falhar. Se deu certo,
        /// NUNCA VOLTA: reabre o app novo e encerra este.
        /// </summary>
        public static async Task<string?> AplicarAsync(HttpClient http, InfoLauncher info,
            IProgress<double>? prog = null, CancellationToken ct = default)
        {
            try
            {
                var meu = Environment.ProcessPath;
                if (string.IsNullOrEmpty(meu) || !File.Exists(meu))
                    return "não consegui descobrir onde este launcher está";

                // Both files sit next to the exe, so LimpaSobras finds the .old in the same folder
                // on the next start.
                var novo = meu + ".novo";
                var velho = meu + ".old";

                using (var resp = await http.GetAsync(info.url_download, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length, total stays 0 and no progress is reported.
                    var total = resp.Content.Headers.ContentLength ?? 0;
                    using var origem = await resp.Content.ReadAsStreamAsync(ct);
                    // FileMode.Create overwrites a .novo left by a cancelled or failed earlier
                    // run.
                    using var arq = new FileStream(novo, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576);
                    var buf = new byte[1_048_576];
                    long lido = 0;
                    int n;
                    while ((n = await origem.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await arq.WriteAsync(buf.AsMemory(0, n), ct);
                        lido += n;
                        if (total > 0) prog?.Report((double)lido / total);
                    }
                }

                // integridade: um exe errado aqui é o pior cenário possível — é o que todo mundo executa
                if (!string.IsNullOrWhiteSpace(info.sha256))
                {
                    using var arq = File.OpenRead(novo);
                    var feito = Convert.ToHexString(await SHA256.HashDataAsync(arq, ct)).ToLowerInvariant();
                    // The expected hash is trimmed and compared ignoring case. A mismatch removes
                    // the download before returning.
                    if (!string.Equals(feito, info.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    { TentaApagar(novo); return "o arquivo baixado não confere — atualização cancelada"; }
                }

                // A leftover .old must go first, because File.Move fails when the destination
                // exists.
                TentaApagar(velho);
                File.Move(meu, velho);          // o EXE RODANDO pode ser renomeado, não sobrescrito
                // If promoting the new file fails, the original is moved back so the launcher
                // keeps its name.
                try { File.Move(novo, meu); }
                catch (Exception ex) { File.Move(velho, meu); TentaApagar(novo); return "não consegui aplicar: " + ex.Message; }

                // reabre e some
                Process.Start(new ProcessStartInfo(meu) { UseShellExecute = true });
                // The new process may start while this one still holds the .old file, which is why
                // LimpaSobras tolerates delete failures.
                Environment.Exit(0);
                return null;                    // inalcançável, mas o compilador gosta
            }
            catch (OperationCanceledException) { return "cancelado"; }
            catch (Exception ex) { return ex.Message; }
        }

        private static void TentaApagar(string p)
        { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    }
}
