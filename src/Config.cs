using System;
using System.IO;
using System.Text.Json;

namespace WarfaceLauncher
{
    public sealed class Config
    {
        public string? PastaJogo { get; set; }
        public string? Usuario { get; set; }
        public string? Senha { get; set; }

        /// <summary>Quando a pessoa entrou no servidor (época Unix).</summary>
        public long EntrouEm { get; set; }

        /// <summary>Fecha o launcher quando o Warface abre.</summary>
        public bool FecharAoJogar { get; set; }

        /// <summary>Canal de atualização: "estavel" por padrão.</summary>
        public string Canal { get; set; } = "estavel";

        /// <summary>Endereço do documento de descoberta do servidor (o substituto de stubs/ por padrão).</summary>
        public string UrlDescoberta { get; set; } = "http://127.0.0.1:5080/descoberta.json";

        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WarfaceWelrerio");
        private static string Arq => Path.Combine(Dir, "config.json");

        /// <summary>Cache de hashes da pasta do jogo — fica fora dela, pra não aparecer na conferência.</summary>
        public static string CaminhoCache => Path.Combine(Dir, "hashcache.json");

        public static Config Carregar()
        {
            try
            {
                if (File.Exists(Arq))
                {
                    var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(Arq));
                    if (c != null)
                    {
                        // se apontou pra fora da raiz (ex.: pasta acima de GameClient), corrige sozinho
                        var norm = NormalizaRaiz(c.PastaJogo);
                        // The file is rewritten only when the stored folder exists and normalizes
                        // to a different path. A missing folder gives null and is left untouched
                        // in the file.
                        if (norm != null && norm != c.PastaJogo) { c.PastaJogo = norm; c.Salvar(); }
                        return c;
                    }
                }
            }
            catch { }
            return Auto();
        }

        /// <summary>
        /// A raiz verdadeira do jogo é a pasta que contém Bin64.
        /// Tem instalação que vem aninhada em GameClient\ — nesse caso
        /// devolve a pasta aninhada.
        /// </summary>
        public static string? NormalizaRaiz(string? p)
        {
            // Null means there is no usable folder. Blank paths and paths that do not exist both
            // end here.
            if (string.IsNullOrWhiteSpace(p) || !Directory.Exists(p)) return null;
            if (Directory.Exists(Path.Combine(p, "Bin64"))) return p;               // raiz certa
            var dentro = Path.Combine(p, "GameClient");
            if (Directory.Exists(Path.Combine(dentro, "Bin64"))) return dentro;     // aninhada
            // This keeps an existing folder even without Bin64, so Carregar does not discard a
            // path the user chose.
            return p;                                                              // não é instalação: devolve como veio
        }

        private static Config Auto()
        {
            var c = new Config();
            foreach (var candidata in new[] {
                @"C:\Warface 2022",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Nova pasta", "Warface 2022"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Warface 2022")})
            {
                // normaliza ANTES de testar, pra uma candidata aninhada também valer
                var raiz = NormalizaRaiz(candidata);
                // Bin64 is checked again because NormalizaRaiz returns an existing folder
                // unchanged even when it is not an installation.
                if (raiz != null && Directory.Exists(Path.Combine(raiz, "Bin64")))
                { c.PastaJogo = raiz; break; }
            }
            return c;
        }

        public void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Write errors are ignored, and the in-memory settings stay as they are.
                File.WriteAllText(Arq, JsonSerializer.Serialize(this, new JsonSerializerOptions{WriteIndented=true}));
            }
            catch { }
        }
    }
}
