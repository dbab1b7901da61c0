/*
 * Tests the launcher's self-update. The fake server answers the path ending in /arquivo with the
 * served bytes, and every other request with JSON that gives a version, a SHA-256 and a size.
 * Rodar writes the old executable, runs Executar to completion and returns the result, the handler
 * and whether the start callback ran.
 */
using System.Net;
using System.Security.Cryptography;
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class AutoAtualizacaoTestes
{
    private static readonly byte[] Velho = "launcher velho"u8.ToArray(), Novo = "launcher novo!"u8.ToArray();

    private static (ResultadoAutoAtualizacao, ManipuladorFalso, bool) Rodar(PastaTemporaria p, string exe, string sha, byte[] servido, Action? antesDaTroca = null)
    {
        File.WriteAllBytes(exe, Velho);
        var manipulador = new ManipuladorFalso(pedido => pedido.RequestUri!.AbsolutePath.EndsWith("/arquivo")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(servido) }
            : ManipuladorFalso.Json(HttpStatusCode.OK, $$"""{"versao":"2.0","sha256":"{{sha}}","tamanho":{{Novo.Length}}}"""));
        var comecou = false;
        var r = new AutoAtualizacao(new HttpClient(manipulador), PastaTemporaria.Enderecos, p.Caminhos, p.Log)
            .Executar(exe, () => comecou = true, (_, _) => { }, CancellationToken.None, antesDaTroca ?? (() => { }))
            .GetAwaiter().GetResult();
        return (r, manipulador, comecou);
    }

    [Fact]
    public void TrocaOExeEGuardaOAntigo()
    {
        using var p = new PastaTemporaria();
        var exe = p.Em("DranoDex.exe");
        byte[]? naHoraDeCarregar = null;
        // The antesDaTroca callback reads the exe just before the replacement, which shows that
        // the old bytes are still in place at that moment.
        var (r, _, comecou) = Rodar(p, exe, Convert.ToHexString(SHA256.HashData(Novo)), Novo,
            () => naHoraDeCarregar = File.ReadAllBytes(exe));
        Assert.Equal(ResultadoAutoAtualizacao.Instalada, r);
        Assert.True(comecou);
        Assert.Equal(Velho, naHoraDeCarregar);
        Assert.Equal(Novo, File.ReadAllBytes(exe));
        Assert.Equal(Velho, File.ReadAllBytes(exe + ".antigo"));
    }

    [Fact]
    public void MesmoHashNaoBaixaNada()
    {
        using var p = new PastaTemporaria();
        // The advertised hash matches the current exe but is given in lowercase, so the comparison
        // must ignore case; only the version request is made.
        var (r, manipulador, comecou) = Rodar(p, p.Em("DranoDex.exe"), Convert.ToHexString(SHA256.HashData(Velho)).ToLowerInvariant(), Novo);
        Assert.Equal(ResultadoAutoAtualizacao.SemNovidade, r);
        Assert.False(comecou);
        Assert.Single(manipulador.Pedidos);
    }

    [Fact]
    public void DownloadCorrompidoNaoTocaNoExe()
    {
        using var p = new PastaTemporaria();
        var exe = p.Em("DranoDex.exe");
        // The served bytes have the right length but a different hash, so the exe must stay
        // untouched and no leftover file may remain beside it.
        var (r, _, _) = Rodar(p, exe, Convert.ToHexString(SHA256.HashData(Novo)), "launcher ruim!"u8.ToArray());
        Assert.Equal(ResultadoAutoAtualizacao.Falhou, r);
        Assert.Equal(Velho, File.ReadAllBytes(exe));
        Assert.Equal([exe], Directory.GetFiles(p.Raiz));
    }
}
