using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WarfaceLauncher.Core
{
    /// <summary>
    /// Conta fica com o servidor. O launcher pergunta, não guarda.
    ///
    /// Reaproveita o /change_password da API do servidor, que exige
    /// senha antiga correta — ou seja, vira um teste de credencial com efeito
    /// colateral inofensivo (grava a mesma senha).
    /// </summary>
    public static class Autenticacao
    {
        public enum Resultado { Ok, CredencialErrada, ServidorInacessivel }

        public sealed class Retorno
        {
            public Resultado Estado;
            public bool Ok => Estado == Resultado.Ok;
            public string Mensagem = "";
            public string HostUsado = "";
        }

        /// <summary>Tenta cada host/porta do servidor até um responder.</summary>
        public static async Task<Retorno> EntrarAsync(HttpClient http, ServidorJogo srv,
            string login, string senha, CancellationToken ct = default)
        {
            // host_lan is tried before host. If both are blank the loop never runs, and the result
            // is ServidorInacessivel with an empty reason in the parentheses.
            var hosts = new List<string>();
            if (!string.IsNullOrWhiteSpace(srv.host_lan)) hosts.Add(srv.host_lan);
            if (!string.IsNullOrWhiteSpace(srv.host)) hosts.Add(srv.host);

            var ultimaFalha = "";
            foreach (var host in hosts)
            {
                try
                {
                    var url = "http://" + host + ":" + (srv.api > 0 ? srv.api : 8090) + "/change_password";
                    // Old and new password are the same value, so a successful call leaves the
                    // account unchanged.
                    var corpo = "{\"username\":" + Json(login) + ",\"old_password\":" + Json(senha)
                              + ",\"new_password\":" + Json(senha) + "}";

                    // cada host tem o seu próprio limite de 6s, ligado ao token de quem chamou
                    using var req = new HttpRequestMessage(HttpMethod.Post, url);
                    req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
                    using var fonte = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    fonte.CancelAfter(TimeSpan.FromSeconds(6));
                    using var resp = await http.SendAsync(req, fonte.Token);

                    if (resp.IsSuccessStatusCode)
                        return new Retorno { Estado = Resultado.Ok, HostUsado = host };
                    // Only 401 counts as wrong credentials and stops the loop. Any other
                    // non-success status moves on to the next host.
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        return new Retorno { Estado = Resultado.CredencialErrada,
                                             Mensagem = "Usuário ou senha não conferem.", HostUsado = host };

                    ultimaFalha = "o servidor respondeu " + (int)resp.StatusCode;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    ultimaFalha = "sem resposta de " + host;   // estourou ESTE timeout, tenta o próximo
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { ultimaFalha = ex.Message; }
            }

            return new Retorno { Estado = Resultado.ServidorInacessivel,
                                 Mensagem = "Não consegui falar com o servidor (" + ultimaFalha + ")." };
        }

        /// <summary>
        /// Quotes and backslashes are escaped, control characters below space become a space, and
        /// null is treated as empty, e.g. a"b gives "a\"b".
        /// </summary>
        private static string Json(string v)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in v ?? "")
            {
                if (ch == '"' || ch == '\\') { sb.Append('\\'); sb.Append(ch); }
                else if (ch < ' ') sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}
