/*
 * Tests AgendaAtualizacoes, which decides when to check for updates and what to do with a launcher
 * or game update that has been found. Each test makes its own instance and drives it through calls
 * such as Comecou and Terminou, DecidirJogo, PausarDownload and Adiar. A fixed UTC instant T0 acts
 * as the clock, so the waits are checked in exact minutes. The expected values record the rules: a
 * wait per reason that grows with consecutive failures up to a cap, no new check while one is
 * running, and pending updates applied only when the game is closed and nothing is busy.
 */
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class AgendaAtualizacoesTestes
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void RitmoPorMotivoCresceComFalhasEZeraQuandoFala()
    {
        var a = new AgendaAtualizacoes();
        // Before any check has been made, even the background reason is allowed at once.
        Assert.True(a.DeveVerificar(T0, MotivoVerificacao.VigiliaFundo)); // nunca verificou
        a.Comecou(T0);
        a.Terminou(T0, falou: true);
        var depois = (double min) => T0.AddMinutes(min);
        // After a successful check at T0, Abertura and JogoFechou are allowed immediately,
        // JanelaVoltou after 1 minute and VigiliaFundo after 5.
        Assert.True(a.DeveVerificar(depois(0), MotivoVerificacao.Abertura));
        Assert.True(a.DeveVerificar(depois(0), MotivoVerificacao.JogoFechou));
        Assert.False(a.DeveVerificar(depois(0.9), MotivoVerificacao.JanelaVoltou));
        Assert.True(a.DeveVerificar(depois(1), MotivoVerificacao.JanelaVoltou));
        Assert.False(a.DeveVerificar(depois(4), MotivoVerificacao.VigiliaFundo));
        Assert.True(a.DeveVerificar(depois(5), MotivoVerificacao.VigiliaFundo));

        // After two failures in a row, JanelaVoltou waits 4 minutes instead of 1, and VigiliaFundo
        // is still refused at 19 minutes.
        for (var i = 0; i < 2; i++) { a.Comecou(T0); a.Terminou(T0, falou: false); }
        Assert.Equal(2, a.FalhasSeguidas);
        Assert.False(a.DeveVerificar(depois(3.9), MotivoVerificacao.JanelaVoltou));
        Assert.True(a.DeveVerificar(depois(4), MotivoVerificacao.JanelaVoltou));
        Assert.False(a.DeveVerificar(depois(19), MotivoVerificacao.VigiliaFundo));
        for (var i = 0; i < 10; i++) { a.Comecou(T0); a.Terminou(T0, falou: false); }
        // After twelve failures the background wait has stopped growing, so 30 minutes is enough.
        Assert.True(a.DeveVerificar(depois(30), MotivoVerificacao.VigiliaFundo)); // teto

        // A single successful check sets the failure count back to zero, and JanelaVoltou returns
        // to its 1-minute wait.
        a.Comecou(T0);
        a.Terminou(T0, falou: true);
        Assert.Equal(0, a.FalhasSeguidas);
        Assert.True(a.DeveVerificar(depois(1), MotivoVerificacao.JanelaVoltou));
    }

    [Fact]
    public void NadaEnquantoUmaVerificacaoRoda()
    {
        var a = new AgendaAtualizacoes();
        a.Comecou(T0);
        // Once Comecou has been called without a matching Terminou, every reason is refused, even
        // an hour later.
        foreach (var motivo in Enum.GetValues<MotivoVerificacao>())
            Assert.False(a.DeveVerificar(T0.AddHours(1), motivo));
    }

    /// <summary>
    /// The rows cover four cases. With no new launcher the action is Nenhuma. With the game open it
    /// is GuardarParaFim even while busy. When busy with the game closed it is AguardarDownload,
    /// and with neither it is Reiniciar.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, AcaoLauncher.Nenhuma)]
    [InlineData(true, true, true, AcaoLauncher.GuardarParaFim)]
    [InlineData(true, false, true, AcaoLauncher.AguardarDownload)]
    [InlineData(true, false, false, AcaoLauncher.Reiniciar)]
    public void DecisaoDoLauncher(bool temNovo, bool jogoAberto, bool ocupado, AcaoLauncher esperada) =>
        Assert.Equal(esperada, new AgendaAtualizacoes().DecidirLauncher(temNovo, jogoAberto, ocupado));

    [Fact]
    public void DecisaoDoJogoComPausaEEsperaPeloJogo()
    {
        var a = new AgendaAtualizacoes();
        Assert.Equal(AcaoJogo.Baixar, a.DecidirJogo(baixar: true, jogoAberto: false));
        Assert.Equal(AcaoJogo.AguardarJogoFechar, a.DecidirJogo(baixar: true, jogoAberto: true));
        Assert.True(a.EsperandoJogoFechar);
        Assert.Equal(AcaoJogo.Nenhuma, a.DecidirJogo(baixar: false, jogoAberto: true));
        Assert.False(a.EsperandoJogoFechar);

        // While the download is paused, a needed download gives Colocar when the game is closed,
        // and it still waits when the game is open; RetomarDownload brings back Baixar.
        a.PausarDownload();
        Assert.Equal(AcaoJogo.Colocar, a.DecidirJogo(baixar: true, jogoAberto: false));
        Assert.Equal(AcaoJogo.AguardarJogoFechar, a.DecidirJogo(baixar: true, jogoAberto: true));
        a.RetomarDownload();
        Assert.Equal(AcaoJogo.Baixar, a.DecidirJogo(baixar: true, jogoAberto: false));
        Assert.False(a.EsperandoJogoFechar);
    }

    [Fact]
    public void AdiamentoEEsperaAplicadosSoQuandoDa()
    {
        var a = new AgendaAtualizacoes();
        var perguntas = 0;
        // Each check increments perguntas, so the test can prove whether the game's state was
        // asked for at all.
        Func<bool> aberto(bool valor) => () => { perguntas++; return valor; };

        Assert.False(a.DeveAplicarPendencias(aberto(false), ocupado: false));
        a.DecidirJogo(baixar: true, jogoAberto: true);
        Assert.False(a.DeveAplicarPendencias(aberto(false), ocupado: true));
        Assert.Equal(0, perguntas); // nada esperando ou ocupado: nem pergunta pelo jogo
        // While a wait for the game is recorded, pending updates are not applied while the game is
        // open, and they are applied once it is closed.
        Assert.False(a.DeveAplicarPendencias(aberto(true), ocupado: false));
        Assert.True(a.DeveAplicarPendencias(aberto(false), ocupado: false));

        // DecidirJogo with baixar false clears the wait. Adiar then marks an application on its
        // own, and AplicandoPendencias clears the mark, so the next call gives false.
        a.DecidirJogo(baixar: false, jogoAberto: false);
        a.Adiar();
        Assert.True(a.AplicacaoAdiada);
        Assert.True(a.DeveAplicarPendencias(aberto(false), ocupado: false));
        a.AplicandoPendencias();
        Assert.False(a.AplicacaoAdiada);
        Assert.False(a.DeveAplicarPendencias(aberto(false), ocupado: false));
    }

    /// <summary>
    /// A notification is due only when the window is out of view and something was downloaded.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void NotificaSoForaDaTelaEQuandoBaixou(bool foraDaTela, bool baixou, bool esperado) =>
        Assert.Equal(esperado, AgendaAtualizacoes.DeveNotificar(foraDaTela, baixou));

    /// <summary>
    /// The update is required only when the installed protocol is known and lower than the current
    /// one and the third argument is true; a null protocol or equal protocols never require it.
    /// </summary>
    [Theory]
    [InlineData(2, 3, true, true)]
    [InlineData(3, 3, true, false)]
    [InlineData(null, 3, true, false)]
    [InlineData(2, 3, false, false)]
    public void AtualizacaoObrigatoriaPeloProtocolo(int? instalado, int atual, bool jogoAberto, bool esperado) =>
        Assert.Equal(esperado, AgendaAtualizacoes.ExigeAtualizarParaJogar(instalado, atual, jogoAberto));
}
