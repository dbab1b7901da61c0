/*
 * Tests launching the game and moving its folder. The launch test builds a fake game on a Unix
 * host: a shell script saves its arguments and then execs a copy of sleep under the game's name.
 * That gives IniciadorJogo.Abrir and EstaAberto a real process to check. The move tests install a
 * version through the AtualizadorTestes helpers and call MovedorPastaJogo.Mover. They then check
 * that the files, the origin folder and the updater's record came out right, or that a refused or
 * cancelled move leaves the origin as it was.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class JogoEPastaTestes
{
    private const string Exe = "Draledor.exe";
    private static bool Aberto(string pasta, string exe) => IniciadorJogo.EstaAberto(pasta, exe);

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task AbreOJogoComOsArgumentosEVeQueEleEstaAberto()
    {
        using var t = new PastaTemporaria();
        var pasta = Directory.CreateDirectory(t.Em("Draledor")).FullName;
        // Writes its arguments in its folder, then becomes the game (a copy of sleep).
        var script = Path.Combine(pasta, "iniciar");
        File.Copy("/bin/sleep", Path.Combine(pasta, "Draledor.exe"));
        File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > args.txt\nexec ./Draledor.exe 30\n");
        // Mode 0b111_101_101 is rwxr-xr-x, so the script can be run directly as the launcher.
        File.SetUnixFileMode(script, (UnixFileMode)0b111_101_101);

        using var jogo = IniciadorJogo.Abrir(pasta, "iniciar", "T1", "127.0.0.1", 7777, dx11: true);
        try
        {
            // Polls up to 100 times at 20 ms, about two seconds, because the game only exists once
            // the script has exec'd it.
            for (var i = 0; i < 100 && !Aberto(pasta, Exe); i++) await Task.Delay(20);
            Assert.True(Aberto(pasta, Exe));
            Assert.Equal("--ticket T1 --servidor 127.0.0.1 --porta 7777 -dx11\n", File.ReadAllText(Path.Combine(pasta, "args.txt")));
            // A different folder, or a name that climbs out of the folder with .., must not match
            // the running process.
            Assert.False(Aberto(t.Em("Outra"), Exe));
            Assert.False(Aberto(pasta, "../Draledor.exe"));
        }
        finally { jogo.Kill(); jogo.WaitForExit(); }
        // Kill plus WaitForExit ensures the process is gone before checking that EstaAberto turns
        // false.
        Assert.False(Aberto(pasta, Exe));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MoverLevaOsArquivosEORegistro(bool manterOrigem)
    {
        using var t = new PastaTemporaria();
        var (atualizador, _) = AtualizadorTestes.Criar(t);
        var m = AtualizadorTestes.Versao("1.0", "jogo.exe", "dados/a.pak");
        string origem = t.Em("Draledor"), destino = t.Em("Jogos", "Draledor");
        await AtualizadorTestes.Instalar(atualizador, origem, m);
        Directory.CreateDirectory(destino);   // empty: taken over
        long copiado = 0;

        // The progress callback stores the bytes copied so far, which shows whether a copy
        // happened or only a rename.
        await MovedorPastaJogo.Mover(origem, destino, t.Caminhos, (feito, _) => copiado = feito, default, [], t.Log, manterOrigem);

        Assert.Equal("dados/a.pak1.0", File.ReadAllText(Path.Combine(destino, "dados", "a.pak")));
        Assert.Equal(manterOrigem, Directory.Exists(origem));
        Assert.Equal(manterOrigem, copiado > 0);   // renamed, or copied with progress
        AtualizadorTestes.Relatorios conferencia = [];
        Assert.True((await atualizador.Verificar(destino, m, false, conferencia, default)).Plano.EstaAtualizado);
        Assert.All(conferencia, p => Assert.Equal(0, p.BytesTotal));   // nothing hashed again
    }

    [Fact]
    public async Task MudancaRecusadaOuCanceladaDeixaAOrigemInteira()
    {
        using var t = new PastaTemporaria();
        var origem = t.Em("Draledor");
        PastaJogo.Marcar(origem);
        foreach (var nome in new[] { "a", "b" }) File.WriteAllText(Path.Combine(origem, nome), nome);
        var destino = t.Em("Jogos", "Draledor");
        // A target inside the origin and the temporary root itself are refused, while a new
        // sibling path is accepted; a non-null result from Validar means refusal.
        foreach (var (para, recusa) in new[] { (Path.Combine(origem, "Nova"), true), (t.Raiz, true), (destino, false) })
            Assert.Equal(recusa, MovedorPastaJogo.Validar(origem, para, t.Caminhos) != null);

        using var cancelar = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MovedorPastaJogo.Mover(origem, destino, t.Caminhos,
            (feito, _) => { if (feito > 0) cancelar.Cancel(); }, cancelar.Token, [], t.Log, manterOrigem: true));
        Assert.False(Directory.Exists(destino));
        // The two written files plus the entry from Marcar make three, showing that nothing was
        // removed.
        Assert.Equal(3, PastaJogo.ListarArquivos(origem).Count);
    }
}
