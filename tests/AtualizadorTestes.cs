/*
 * Exercises the game updater against a fake file server. Verificar compares a folder with a
 * manifest and produces a plan, Aplicar carries out that plan through Baixador, and a second
 * Verificar confirms that the folder is current. The server answers each file with its path
 * followed by the version, so the contents always match the size and SHA-256 that Versao puts in
 * the manifest. The tests cover a first install, forced hash checks, removal of old files, retries
 * and cancellation.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class AtualizadorTestes
{
    /// <summary>
    /// Collects every progress report in order, so tests can read the last Baixando step or check
    /// bounds on all of them.
    /// </summary>
    internal sealed class Relatorios : List<ProgressoAtualizacao>, IProgress<ProgressoAtualizacao>
    {
        public void Report(ProgressoAtualizacao p) => Add(p);
    }

    /// <summary>
    /// Each file's content is its path plus the version; for example, "a.dat" at "1.0" is the
    /// 8-byte text "a.dat1.0". The size and the uppercase hex SHA-256 both come from that same
    /// string.
    /// </summary>
    internal static Manifesto Versao(string versao, params string[] arquivos) => new(versao, "jogo.exe", 1, [.. arquivos.Select(a =>
        new ArquivoManifesto(a, (a + versao).Length, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(a + versao)))))]);

    // Fake server: a file holds its path + version; estragar may answer instead.
    internal static (Atualizador, ManipuladorFalso) Criar(PastaTemporaria t, Func<HttpResponseMessage?>? estragar = null)
    {
        var manipulador = new ManipuladorFalso(p =>
        {
            if (estragar?.Invoke() is { } ruim) return ruim;
            // Splitting "/api/arquivos/1.0/dados/mapa%201.pak" into at most five parts puts the
            // version in partes[3] and the whole relative path, slashes included, in partes[4];
            // unescaping turns %20 back into a space.
            var partes = p.RequestUri!.AbsolutePath.Split('/', 5);   // /api/arquivos/versao/caminho
            return new(HttpStatusCode.OK) { Content = new StringContent(Uri.UnescapeDataString(partes[4] + partes[3])) };
        });
        // The two zero delays make retries happen at once; the retry test expects at most three
        // requests in total.
        return (new Atualizador(t.Caminhos, new Baixador(new HttpClient(manipulador), PastaTemporaria.Enderecos, [TimeSpan.Zero, TimeSpan.Zero], t.Log), t.Log), manipulador);
    }

    internal static async Task<ResultadoVerificacao> Instalar(Atualizador a, string pasta, Manifesto m, Relatorios? p = null)
    {
        p ??= [];
        // Plans with a fresh Verificar, applies the plan, then verifies again so callers can
        // assert that the resulting plan is empty.
        await a.Aplicar(pasta, await a.Verificar(pasta, m, false, p, default), p, default);
        return await a.Verificar(pasta, m, false, p, default);
    }

    [Fact]
    public async Task PastaVaziaEhPreenchidaEFicaEmDia()
    {
        using var t = new PastaTemporaria();
        var (atualizador, _) = Criar(t);
        var pasta = t.Em("Draledor");
        var m = Versao("1.0", "jogo.exe", "dados/mapa 1.pak");
        Relatorios progresso = [];
        Assert.True((await Instalar(atualizador, pasta, m, progresso)).Plano.EstaAtualizado);
        Assert.True(PastaJogo.TemMarca(pasta));
        Assert.Equal("dados/mapa 1.pak1.0", File.ReadAllText(Path.Combine(pasta, "dados", "mapa 1.pak")));
        var fim = progresso.Last(p => p.Etapa == EtapaAtualizacao.Baixando);
        Assert.Equal((m.Arquivos.Sum(a => a.Tamanho), 2, 2), (fim.BytesFeitos, fim.ArquivosFeitos, fim.ArquivosTotal));
    }

    [Fact]
    public async Task SoAConferenciaForcadaAchaArquivoTrocadoComAMesmaData()
    {
        using var t = new PastaTemporaria();
        var (atualizador, _) = Criar(t);
        var pasta = t.Em("Draledor");
        var m = Versao("1.0", "jogo.exe", "a.dat", "b.dat");
        await Instalar(atualizador, pasta, m);
        var a = Path.Combine(pasta, "a.dat");
        var hora = File.GetLastWriteTimeUtc(a);
        // "XXXXXXXX" has the same eight bytes as "a.dat1.0", and the old time is restored, so only
        // a forced hash check can tell that the file changed.
        File.WriteAllText(a, "XXXXXXXX");   // same size and time
        File.SetLastWriteTimeUtc(a, hora);
        var b = Path.Combine(pasta, "b.dat");
        File.WriteAllText(b, "YYYYYYYY");
        File.SetLastWriteTimeUtc(b, hora.AddMinutes(1));   // coarse file times may not move by themselves

        // Without forcing, only b.dat is listed because of its newer time; forcing hashes every
        // file and also finds a.dat.
        foreach (var (forcar, achados) in new[] { (false, "b.dat"), (true, "a.dat b.dat") })
            Assert.Equal(achados, string.Join(' ', (await atualizador.Verificar(pasta, m, forcar, new Relatorios(), default)).Plano.Baixar.Select(f => f.Caminho)));
    }

    [Fact]
    public async Task NovaVersaoApagaSoOQueOLauncherInstalou()
    {
        using var t = new PastaTemporaria();
        var (atualizador, _) = Criar(t);
        var pasta = t.Em("Draledor");
        await Instalar(atualizador, pasta, Versao("1.0", "jogo.exe", "velho.dat"));
        File.WriteAllText(Path.Combine(pasta, "meu.txt"), "meu");

        var m2 = Versao("2.0", "jogo.exe", "novo.dat");
        // Only velho.dat is planned for deletion: jogo.exe is still in the new manifest, and
        // meu.txt was never installed by the launcher.
        Assert.Equal(["velho.dat"], (await atualizador.Verificar(pasta, m2, false, new Relatorios(), default)).Plano.Apagar);
        Assert.True((await Instalar(atualizador, pasta, m2)).Plano.EstaAtualizado);
        Assert.False(File.Exists(Path.Combine(pasta, "velho.dat")));
        Assert.True(File.Exists(Path.Combine(pasta, "meu.txt")));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(true, 3)]
    [InlineData(false, 3)]
    public async Task DownloadRepeteEDesisteSemDeixarArquivo(bool corrompido, int falhas)
    {
        using var t = new PastaTemporaria();
        var restantes = falhas;
        // The first falhas requests get a bad answer, either a body of the right length with the
        // wrong content or a 500, and then the real server answers. With three failures every try
        // is used up and Aplicar throws.
        var (atualizador, servidor) = Criar(t, () => restantes-- <= 0 ? null : corrompido
            ? new(HttpStatusCode.OK) { Content = new StringContent("jogo.exe9.9") } : new(HttpStatusCode.InternalServerError));
        var pasta = t.Em("Draledor");
        var verificacao = await atualizador.Verificar(pasta, Versao("1.0", "jogo.exe"), false, new Relatorios(), default);
        Relatorios progresso = [];
        var aplicar = atualizador.Aplicar(pasta, verificacao, progresso, default);

        if (falhas < 3) await aplicar;
        else await Assert.ThrowsAsync<ErroDownloadException>(() => aplicar);
        // The mark, plus the game only when it arrived whole: no temporary or half file.
        Assert.Equal(falhas < 3 ? 2 : 1, PastaJogo.ListarArquivos(pasta).Count);
        Assert.Equal(Math.Min(falhas + 1, 3), servidor.Pedidos.Count);
        // Failed tries take their bytes back.
        Assert.All(progresso, p => Assert.InRange(p.BytesFeitos, 0, p.BytesTotal));
    }

    [Fact]
    public async Task DownloadCanceladoNaoRepeteNemDeixaArquivo()
    {
        using var t = new PastaTemporaria();
        using var cancelar = new CancellationTokenSource();
        // The token is cancelled from inside the first request, so Aplicar must stop without
        // retrying and leave only the marker file.
        var (atualizador, servidor) = Criar(t, () => { cancelar.Cancel(); return null; });
        var pasta = t.Em("Draledor");
        var verificacao = await atualizador.Verificar(pasta, Versao("1.0", "jogo.exe"), false, new Relatorios(), default);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => atualizador.Aplicar(pasta, verificacao, new Relatorios(), cancelar.Token));
        Assert.Single(servidor.Pedidos);
        Assert.Equal([Path.Combine(pasta, PastaJogo.Marca)], PastaJogo.ListarArquivos(pasta));
    }
}
