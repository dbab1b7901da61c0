/*
 * Checks that ArquivoSessao saves a session through a protector and reads it back. The token never
 * appears as plain text in the file, and the file is deleted on request, when the session has
 * expired or when the file cannot be read.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class ArquivoSessaoTestes
{
    /// <summary>
    /// XOR with one fixed byte is its own inverse, so Desproteger reuses Proteger while every
    /// stored byte is still changed.
    /// </summary>
    private sealed class ProtetorXor : IProtetorSessao
    {
        public byte[] Proteger(byte[] dados) => [.. dados.Select(b => (byte)(b ^ 0x5A))];
        public byte[] Desproteger(byte[] dados) => Proteger(dados);
    }

    private static readonly DateTimeOffset Agora = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SessaoSalvaVoltaProtegidaESomeAoApagar()
    {
        using var pasta = new PastaTemporaria();
        var caminho = pasta.Em("nova", "sessao.dat");
        var arquivo = new ArquivoSessao(caminho, new ProtetorXor(), pasta.Log);
        var sessao = new SessaoSalva("a@b.c", "token-secreto", Agora.AddDays(30));

        arquivo.Salvar(sessao);
        Assert.DoesNotContain("token-secreto", File.ReadAllText(caminho));
        Assert.Equal(sessao, arquivo.Ler(Agora));

        arquivo.Apagar();
        // A second Apagar on a file that is already gone must not throw.
        arquivo.Apagar();
        Assert.Null(arquivo.Ler(Agora));
    }

    [Fact]
    public void SessaoVencidaOuIlegivelEApagada()
    {
        using var pasta = new PastaTemporaria();
        var caminho = pasta.Em("sessao.dat");
        var arquivo = new ArquivoSessao(caminho, new ProtetorXor(), pasta.Log);

        arquivo.Salvar(new SessaoSalva("a@b.c", "t", Agora.AddSeconds(-1)));
        Assert.Null(arquivo.Ler(Agora));
        Assert.False(File.Exists(caminho));

        // Garbage contents cannot be read back as a session, so Ler must return null and remove
        // the file.
        File.WriteAllText(caminho, "isto não é uma sessão");
        Assert.Null(arquivo.Ler(Agora));
        Assert.False(File.Exists(caminho));
        Assert.Contains("vencida", File.ReadAllText(pasta.Caminhos.Log));
    }
}
