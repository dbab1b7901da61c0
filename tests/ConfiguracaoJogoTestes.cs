/*
 * Checks the game settings: quality presets overwrite the detailed options, Validada replaces bad
 * values, and ArquivoConfigJogo saves and reloads the settings with the screen size as the
 * default. It also checks that Resolucoes builds the list of resolutions offered for a monitor.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class ConfiguracaoJogoTestes
{
    [Fact]
    public void PredefinicaoPreencheAsSeisOpcoes()
    {
        var c = new ConfiguracaoJogo { Sombras = "desligado", Texturas = "baixa" }.ComPredefinicao("ultra");
        Assert.Equal(("ultra", "desligado", "msaa4", "ultra", "ultra", "ultra"),
            (c.Qualidade, c.Upscaling, c.AntiSerrilhado, c.Sombras, c.Texturas, c.DistanciaVisao));
        // The personalizada preset leaves the individual options as they were.
        Assert.Equal("baixa", new ConfiguracaoJogo { Texturas = "baixa" }.ComPredefinicao("personalizada").Texturas);
    }

    [Fact]
    public void ValidadaConsertaValoresRuins()
    {
        // Unknown strings fall back to defaults, while dlss is kept as valid. An FPS limit of 75
        // is replaced by 60, and a resolution with a zero side becomes the monitor size. The
        // interface scale is capped at 2, and volumes are clamped to between 0 and 1.
        var c = new ConfiguracaoJogo
        {
            Idioma = "xx", Qualidade = null!, Upscaling = "dlss", AntiSerrilhado = "msaa8", Sombras = "?",
            LimiteFps = 75, ResolucaoLargura = 1280, ResolucaoAltura = 0,
            EscalaInterface = 9, VolumeGeral = -1, VolumeMusica = 3,
        }.Validada(1920, 1080);
        Assert.Equal(("pt", "auto", "dlss", "desligado", "media", 60), (c.Idioma, c.Qualidade, c.Upscaling, c.AntiSerrilhado, c.Sombras, c.LimiteFps));
        Assert.Equal((1920, 1080, 2.0, 0.0, 1.0), (c.ResolucaoLargura, c.ResolucaoAltura, c.EscalaInterface, c.VolumeGeral, c.VolumeMusica));
        var mantida = new ConfiguracaoJogo { ResolucaoLargura = 1280, ResolucaoAltura = 720 }.Validada(1920, 1080);
        Assert.Equal((1280, 720), (mantida.ResolucaoLargura, mantida.ResolucaoAltura));
    }

    [Fact]
    public void GravaLeEArquivoQuebradoDaOPadrao()
    {
        using var t = new PastaTemporaria();
        var arquivo = new ArquivoConfigJogo(t.Em("jogo", "config-jogo.json"), 2560, 1440);
        Assert.Equal(arquivo.Padrao, arquivo.Ler(t.Log));
        var gravada = arquivo.Gravar(new ConfiguracaoJogo { Idioma = "es", LimiteFps = 0, VolumeMusica = 0.25, CompatibilidadeDx11 = true });
        Assert.Equal((2560, 1440), (gravada.ResolucaoLargura, gravada.ResolucaoAltura));
        Assert.Equal(gravada, arquivo.Ler(t.Log));

        File.WriteAllText(t.Em("jogo", "config-jogo.json"), "{ quebrado");
        Assert.Equal(arquivo.Padrao, arquivo.Ler(t.Log));
        Assert.Contains("config-jogo.json ilegível", File.ReadAllText(t.Caminhos.Log));
    }

    [Fact]
    public void ResolucoesDoMonitor()
    {
        // Only sizes that fit within the monitor are kept, the monitor's own size is added,
        // duplicates are removed, and the list is sorted by width and then height, largest first.
        var lista = Resolucoes.ParaMonitor(1920, 1080, [(1280, 720), (3840, 2160), (1280, 1024), (1280, 720), (1920, 1200), (1600, 900)]);
        Assert.Equal([(1920, 1080), (1600, 900), (1280, 1024), (1280, 720)], lista);
    }
}
