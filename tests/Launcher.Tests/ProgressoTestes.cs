/*
 * Checks what the progress bar shows: EstimativaEstavel smooths the remaining-time estimate, and
 * Formato turns times and byte counts into text.
 */
using System.Globalization;
using WarfaceLauncher.Core;
using Xunit;

namespace WarfaceLauncher.Testes;

/// <summary>O que a barra de progresso mostra: tempo restante estavel e os formatos.</summary>
public sealed class ProgressoTestes
{
    private static TimeSpan S(double s) => TimeSpan.FromSeconds(s);

    [Fact]
    public void EstimativaEstavel_caiJa_eSoSobeNaTerceiraAltaSeguida()
    {
        // Trace: 100 is shown. 80 is lower, so it is shown at once. 120 is the first rise and is
        // held. After 85, two more 120s are held, and the third in a row is shown.
        var e = new EstimativaEstavel();
        Assert.Equal(S(100), e.Ajusta(S(100)));
        Assert.Equal(S(80), e.Ajusta(S(80)));
        Assert.Equal(S(80), e.Ajusta(S(120)));
        Assert.Equal(S(80), e.Ajusta(S(85)));    // alta pequena: segura e zera a contagem
        Assert.Equal(S(80), e.Ajusta(S(120)));
        Assert.Equal(S(80), e.Ajusta(S(120)));
        Assert.Equal(S(120), e.Ajusta(S(120)));
    }

    [Fact]
    public void Formato_tempoBytesEEstimativa()
    {
        // Invariant culture keeps the decimal point in 1.5 KB.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("menos de 1s", Formato.Tempo(S(0.4)));
        Assert.Equal("42s", Formato.Tempo(S(42)));
        Assert.Equal("2m 5s", Formato.Tempo(S(125)));
        Assert.Equal("1h 2m 5s", Formato.Tempo(S(3725)));

        // TempoEstimado rounds more coarsely than Tempo: 42s becomes 40s, 127s becomes 2m 10s, and
        // 1500s becomes 25 min.
        Assert.Equal("menos de 10s", Formato.TempoEstimado(S(7)));
        Assert.Equal("40s", Formato.TempoEstimado(S(42)));
        Assert.Equal("2m 10s", Formato.TempoEstimado(S(127)));
        Assert.Equal("25 min", Formato.TempoEstimado(S(1500)));
        Assert.Equal("1h 31m", Formato.TempoEstimado(S(5460)));

        Assert.Equal("512 B", Formato.Bytes(512));
        Assert.Equal("1.5 KB", Formato.Bytes(1536));
        Assert.Equal("3 GB", Formato.Bytes(3L << 30));
    }
}
