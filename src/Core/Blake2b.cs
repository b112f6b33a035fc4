using System.IO;
using Konscious.Security.Cryptography;

namespace WarfaceLauncher.Core;

/// <summary>BLAKE2b sem chave do conteudo de um arquivo, em hex minusculo —
/// o mesmo hash do campo 'h' do manifesto.</summary>
public static class Blake2b
{
    public static string DeArquivo(string caminho, int bytes, CancellationToken ct)
    {
        using var hash = new HMACBlake2B(bytes * 8);   // sem chave = BLAKE2b puro
        hash.Initialize();
        using var arq = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read, 1_048_576);
        var buf = new byte[1_048_576];
        int n;
        while ((n = arq.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();         // cancela entre um pedaco e outro
            hash.TransformBlock(buf, 0, n, null, 0);
        }
        hash.TransformFinalBlock(buf, 0, 0);
        return Convert.ToHexString(hash.Hash!).ToLowerInvariant();
    }
}
