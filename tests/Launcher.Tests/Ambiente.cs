namespace WarfaceLauncher.Testes;

/// <summary>Aponta ApplicationData e LocalApplicationData (no Linux, as pastas XDG) para uma pasta
/// temporaria, para Config e Noticias nao tocarem nas pastas de quem roda os testes.</summary>
public static class Ambiente
{
    public static readonly string Pasta = Directory.CreateTempSubdirectory("launcher-perfil-").FullName;

    static Ambiente()
    {
        // GetFolderPath devolve "" para uma pasta que nao existe
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Pasta, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Pasta, "dados")).FullName);
    }
}
