/*
 * Tests the installer with a fake shortcut service that records each call. A full install copies
 * the launcher into the data folder, marks the game folder and saves the choices. Validation
 * blocks an install without accepted terms or enough space, missing bytes are summed per file, and
 * uninstall removes only a marked folder and keeps going after a shortcut fails.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class InstaladorTestes
{
    private sealed class AtalhosFalsos : IAtalhosSistema
    {
        public List<string> Chamadas { get; } = [];
        /// <summary>
        /// When set, the desktop shortcut call throws, so uninstall must log the failure and
        /// continue.
        /// </summary>
        public bool FalharAreaDeTrabalho { get; init; }

        public void AtalhoAreaDeTrabalho(string exe, bool criar)
        {
            if (FalharAreaDeTrabalho) throw new IOException("sem acesso");
            Chamadas.Add($"area {criar} {exe}");
        }

        public void AtalhoMenuIniciar(string exe, bool criar) => Chamadas.Add($"menu {criar} {exe}");
        public void IniciarComWindows(string exe, bool ligar) => Chamadas.Add($"windows {ligar} {exe}");
    }

    private static EscolhasInstalacao Escolhas(string pasta, bool termos = true) => new()
    {
        PastaJogo = pasta, Idioma = "es", AtalhoAreaDeTrabalho = true, IniciarComWindows = true, AceitouTermos = termos,
    };

    [Fact]
    public void InstalarPublicadoDeixaTudoNoLugar()
    {
        using var t = new PastaTemporaria();
        var sistema = new AtalhosFalsos();
        Directory.CreateDirectory(t.Em("baixados"));
        File.WriteAllText(t.Em("baixados", "DranoDex.exe"), "exe");
        var pasta = t.Em("Jogos", "Draledor");
        var config = new ArquivoConfigJogo(t.Em("cfg", "config-jogo.json"), 1920, 1080);

        var exe = new Instalador(t.Caminhos, t.Log, sistema).Instalar(Escolhas(pasta), t.Em("baixados", "DranoDex.exe"), true, config, 10);

        Assert.Equal(Path.Combine(t.Caminhos.PastaDados, "DranoDex.exe"), exe);
        Assert.Equal("exe", File.ReadAllText(exe));
        Assert.True(PastaJogo.TemMarca(pasta));
        Assert.Equal("es", config.Ler(t.Log).Idioma);
        var salva = ConfiguracaoLauncher.Carregar(t.Caminhos, t.Log);
        Assert.Equal((pasta, true, false, true), (salva.PastaJogo, salva.AtalhoAreaDeTrabalho, salva.AtalhoMenuIniciar, salva.IniciarComWindows));
        // The shortcuts are applied in the order desktop, start menu, startup, and the start menu
        // shortcut is removed because it was not chosen.
        Assert.Equal([$"area True {exe}", $"menu False {exe}", $"windows True {exe}"], sistema.Chamadas);
    }

    [Fact]
    public void ValidarRecusaSemTermosESemEspaco()
    {
        using var t = new PastaTemporaria();
        var instalador = new Instalador(t.Caminhos, t.Log, new AtalhosFalsos());
        var pasta = t.Em("Draledor");
        // With the free space unknown (null), only the terms are checked.
        Assert.Null(instalador.Validar(Escolhas(pasta), null));
        Assert.Contains("termos", instalador.Validar(Escolhas(pasta, termos: false), 1));
        Assert.Contains("espaço", instalador.Validar(Escolhas(pasta), long.MaxValue));
        // Instalar validates first and throws before the game folder is created.
        Assert.Throws<InvalidOperationException>(() =>
            instalador.Instalar(Escolhas(pasta), "x.exe", false, new ArquivoConfigJogo(t.Em("c.json"), 1, 1), long.MaxValue));
        Assert.False(Directory.Exists(pasta));
    }

    [Fact]
    public void BytesQueFaltamContaAusentesEDeOutroTamanho()
    {
        using var t = new PastaTemporaria();
        Directory.CreateDirectory(t.Em("d"));
        File.WriteAllText(t.Em("ok.bin"), "1234");
        File.WriteAllText(t.Em("d", "velho.bin"), "12");
        var hash = new string('0', 64);
        // ok.bin matches its size and counts nothing, velho.bin has 2 bytes instead of 5 and
        // counts 5, and novo.bin is missing and counts 7, giving 12 in all.
        var manifesto = new Manifesto("1", "ok.bin", 1, [new("ok.bin", 4, hash), new("d/velho.bin", 5, hash), new("novo.bin", 7, hash)]);
        Assert.Equal(12, Instalador.BytesQueFaltam(manifesto, t.Raiz));
    }

    [Fact]
    public void DesinstalarApagaSoPastaMarcadaEContinuaAposFalha()
    {
        using var t = new PastaTemporaria();
        var sistema = new AtalhosFalsos { FalharAreaDeTrabalho = true };
        var instalador = new Instalador(t.Caminhos, t.Log, sistema);
        PastaJogo.Marcar(t.Em("marcada"));
        Directory.CreateDirectory(t.Em("alheia"));
        File.WriteAllText(t.Em("alheia", "foto.png"), "x");

        // The marked folder is deleted and true is returned; the unmarked folder holding a user
        // file is left alone and false is returned.
        Assert.True(instalador.Desinstalar(new ConfiguracaoLauncher { PastaJogo = t.Em("marcada") }, "l.exe"));
        Assert.False(instalador.Desinstalar(new ConfiguracaoLauncher { PastaJogo = t.Em("alheia") }, null));

        Assert.False(Directory.Exists(t.Em("marcada")));
        Assert.True(File.Exists(t.Em("alheia", "foto.png")));
        // The failing desktop calls are not recorded, but the other shortcuts are still removed;
        // the null launcher path shows up as empty in the recorded text.
        Assert.Equal(["menu False l.exe", "windows False l.exe", "menu False ", "windows False "], sistema.Chamadas);
        Assert.Contains("Atalho na área de trabalho não foi aplicado", File.ReadAllText(t.Caminhos.Log));
    }
}
