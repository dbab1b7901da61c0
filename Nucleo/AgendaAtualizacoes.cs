namespace DranoDex.Nucleo;

/// <summary>Por que a janela quer verificar atualizações agora.</summary>
public enum MotivoVerificacao { Abertura, VigiliaFundo, JanelaVoltou, JogoFechou }

/// <summary>O que fazer com um launcher novo publicado.</summary>
public enum AcaoLauncher { Nenhuma, Reiniciar, GuardarParaFim, AguardarDownload }

/// <summary>O que fazer com a pasta do jogo desatualizada (Colocar: o jogador pausou o download).</summary>
public enum AcaoJogo { Nenhuma, Baixar, AguardarJogoFechar, Colocar }

/// <summary>Ritmo e decisões da vigília de atualizações; lógica pura, sem relógios (horas em UTC vêm de fora).</summary>
public sealed class AgendaAtualizacoes
{
    private static readonly TimeSpan MinimoJanela = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MinimoFundo = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Teto = TimeSpan.FromMinutes(30);

    private bool _rodando;
    private bool _pausado;
    private DateTime? _ultima;

    /// <summary>Verificações seguidas sem resposta do servidor.</summary>
    public int FalhasSeguidas { get; private set; }
    /// <summary>Pendências chegaram enquanto outra aplicação ou operação rodava.</summary>
    public bool AplicacaoAdiada { get; private set; }
    /// <summary>Há download esperando o jogo fechar.</summary>
    public bool EsperandoJogoFechar { get; private set; }

    /// <summary>
    /// Abertura e JogoFechou sempre; JanelaVoltou e VigiliaFundo só depois de um intervalo desde a
    /// última (começo ou fim), que dobra a cada falha seguida até o teto. Nunca com uma rodando.
    /// </summary>
    public bool DeveVerificar(DateTime agora, MotivoVerificacao motivo)
    {
        if (_rodando) return false;
        if (motivo is MotivoVerificacao.Abertura or MotivoVerificacao.JogoFechou || _ultima is not { } ultima) return true;
        var minimo = (motivo == MotivoVerificacao.JanelaVoltou ? MinimoJanela : MinimoFundo) * (1 << Math.Min(FalhasSeguidas, 5));
        return agora - ultima >= (minimo < Teto ? minimo : Teto);
    }

    public void Comecou(DateTime agora) { _rodando = true; _ultima = agora; }

    /// <summary>falou: o servidor respondeu (zera as falhas); senão conta mais uma.</summary>
    public void Terminou(DateTime agora, bool falou)
    {
        _rodando = false;
        _ultima = agora;
        FalhasSeguidas = falou ? 0 : FalhasSeguidas + 1;
    }

    public void Adiar() => AplicacaoAdiada = true;

    /// <summary>Uma aplicação começou: o adiamento anterior está sendo atendido.</summary>
    public void AplicandoPendencias() => AplicacaoAdiada = false;

    /// <summary>Com o jogo aberto o launcher espera o fim dele; com outra operação, espera ela acabar.</summary>
    public AcaoLauncher DecidirLauncher(bool temNovo, bool jogoAberto, bool ocupado) =>
        !temNovo ? AcaoLauncher.Nenhuma
        : jogoAberto ? AcaoLauncher.GuardarParaFim
        : ocupado ? AcaoLauncher.AguardarDownload
        : AcaoLauncher.Reiniciar;

    /// <summary>A pasta é do jogo enquanto ele roda; um download pausado espera o JOGAR.</summary>
    public AcaoJogo DecidirJogo(bool baixar, bool jogoAberto)
    {
        EsperandoJogoFechar = baixar && jogoAberto;
        return !baixar ? AcaoJogo.Nenhuma
            : jogoAberto ? AcaoJogo.AguardarJogoFechar
            : _pausado ? AcaoJogo.Colocar
            : AcaoJogo.Baixar;
    }

    public void PausarDownload() => _pausado = true;
    public void RetomarDownload() => _pausado = false;

    /// <summary>Batida do relógio: há algo esperando e dá para aplicar já (livre e com o jogo fechado).</summary>
    public bool DeveAplicarPendencias(Func<bool> jogoAberto, bool ocupado) =>
        (EsperandoJogoFechar || AplicacaoAdiada) && !ocupado && !jogoAberto();

    /// <summary>Notifica só quem não está vendo a janela, e só se baixou.</summary>
    public static bool DeveNotificar(bool foraDaTela, bool baixou) => foraDaTela && baixou;

    /// <summary>
    /// Jogar exige atualizar quando o protocolo novo passa o instalado (instalado desconhecido: não).
    /// jogoAberto: true pergunta com os arquivos instalados em uso; false dá sempre não, porque o
    /// JOGAR com o jogo fechado já baixa antes de abrir.
    /// </summary>
    public static bool ExigeAtualizarParaJogar(int? protocoloInstalado, int protocoloAtual, bool jogoAberto) =>
        jogoAberto && protocoloInstalado is { } instalado && protocoloAtual > instalado;
}
