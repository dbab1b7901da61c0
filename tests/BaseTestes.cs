/*
 * Covers the launcher's basic pieces: loading and saving its configuration, resolving server
 * addresses, keeping paths inside a folder, checking the game folder, and formatting sizes, times
 * and texts.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class BaseTestes
{
    [Fact]
    public void ConfiguracaoQuebradaOuAusenteDaOPadraoESalvarVolta()
    {
        using var t = new PastaTemporaria();
        // No config file exists yet, so Carregar falls back to the default game folder.
        Assert.Equal(t.Caminhos.PastaJogoPadrao, ConfiguracaoLauncher.Carregar(t.Caminhos, t.Log).PastaJogo);

        new ConfiguracaoLauncher { PastaJogo = t.Em("Jogo"), AcaoAoAbrirJogo = AcaoAoAbrirJogo.FecharDepois, UrlServidor = "http://127.0.0.1:5080/" }.Salvar(t.Caminhos);
        var lida = ConfiguracaoLauncher.Carregar(t.Caminhos, t.Log);
        Assert.Equal((t.Em("Jogo"), AcaoAoAbrirJogo.FecharDepois), (lida.PastaJogo, lida.AcaoAoAbrirJogo));

        // Unparseable JSON also falls back to the default and writes a warning to the log.
        File.WriteAllText(t.Caminhos.Configuracao, "{ quebrado");
        Assert.Equal(t.Caminhos.PastaJogoPadrao, ConfiguracaoLauncher.Carregar(t.Caminhos, t.Log).PastaJogo);
        Assert.Contains("AVISO", File.ReadAllText(t.Caminhos.Log));
    }

    /// <summary>
    /// Anything that is not an absolute http address, including null, falls back to the production
    /// base; a base without a trailing slash still gets api/manifesto appended correctly.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/api/manifesto")]
    [InlineData("nada disso", EnderecosServidor.Producao + "api/manifesto")]
    [InlineData("ftp://127.0.0.1/", EnderecosServidor.Producao + "api/manifesto")]
    [InlineData(null, EnderecosServidor.Producao + "api/manifesto")]
    public void UrlServidorInvalidoVoltaParaProducao(string? url, string esperado)
    {
        using var t = new PastaTemporaria();
        var enderecos = EnderecosServidor.De(new ConfiguracaoLauncher { UrlServidor = url }, t.Log);
        Assert.Equal(esperado, enderecos.Manifesto.ToString());
        // Arquivo escapes each path segment but keeps the slashes, so "pasta/a b.pak" becomes
        // pasta/a%20b.pak.
        Assert.Equal(enderecos.Base + "api/arquivos/1.0/pasta/a%20b.pak", enderecos.Arquivo("1.0", "pasta/a b.pak").AbsoluteUri);
    }

    [Fact]
    public void CaminhoQueSaiDaPastaERecusado()
    {
        using var t = new PastaTemporaria();
        // A parent escape, a rooted path and the empty path are all refused; dot segments and a
        // trailing slash on the root are normalised.
        foreach (var relativo in new[] { "../fora.txt", "/etc/passwd", "" })
            Assert.Throws<ArgumentException>(() => CaminhoSeguro.ResolverDentro(t.Raiz, relativo));
        Assert.Equal(Path.Combine(t.Raiz, "dados", "a.pak"), CaminhoSeguro.ResolverDentro(t.Raiz + "/", "dados/./a.pak"));
    }

    [Fact]
    public void AvaliarRecusaPastasRuinsEAjustarEscolhaAcrescentaDraledor()
    {
        using var t = new PastaTemporaria();
        var c = t.Caminhos;
        // Avaliar returns an error text for a relative path, a folder inside the launcher's data
        // folder, a drive root and a non-empty unmarked folder; it accepts a missing folder or a
        // marked one with null.
        Assert.NotNull(PastaJogo.Avaliar("relativa/Draledor", c));
        Assert.NotNull(PastaJogo.Avaliar(Path.Combine(c.PastaDados, "Draledor"), c));
        Assert.NotNull(PastaJogo.Avaliar(Path.GetPathRoot(t.Raiz)!, c));
        File.WriteAllText(t.Em("outro.txt"), "x");
        Assert.NotNull(PastaJogo.Avaliar(t.Raiz, c));
        Assert.Null(PastaJogo.Avaliar(t.Em("Draledor"), c));
        PastaJogo.Marcar(t.Raiz);
        Assert.Null(PastaJogo.Avaliar(t.Raiz, c));

        Directory.CreateDirectory(t.Em("vazia"));
        // A folder already named Draledor, an existing empty folder and the marked root stay as
        // chosen, while the missing Jogos folder gets Draledor appended.
        Assert.Equal(t.Em("vazia"), PastaJogo.AjustarEscolha(t.Em("vazia") + "/"));
        Assert.Equal(t.Em("Jogos", "Draledor"), PastaJogo.AjustarEscolha(t.Em("Jogos")));
        Assert.Equal(t.Em("Draledor"), PastaJogo.AjustarEscolha(t.Em("Draledor")));
        Assert.Equal(t.Raiz, PastaJogo.AjustarEscolha(t.Raiz));
    }

    [Fact]
    public void FormatosETextos()
    {
        // Sizes use binary units with a comma as the decimal mark, so 2L << 30 bytes reads 2,0 GB;
        // 44.2 seconds shows as 45 s.
        Assert.Equal(["512 B", "2,0 GB", "150 MB"],
            new[] { 512L, 2L << 30, 150L << 20 }.Select(Formatos.Bytes));
        Assert.Equal(["45 s", "3 min 20 s", "1 h 05 min"],
            new[] { 44.2, 200, 3900 }.Select(s => Formatos.Tempo(TimeSpan.FromSeconds(s))));
        Assert.Equal("Espaço necessário: 1,5 KB · Livre no disco: desconhecido", Textos.EspacoTexto(1536, null));
        Assert.Equal("1 arquivo antigo para remover. Clique em JOGAR.", Textos.SoLimpeza(1));
        Assert.Equal("Atualizando para a versão 2.0... 100%", Textos.AtualizandoPara("2.0", 100.4));
    }
}
