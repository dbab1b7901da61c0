namespace DranoDex.Nucleo;

/// <summary>O que o jogador escolheu na janela de instalação.</summary>
public sealed class EscolhasInstalacao
{
    public string PastaJogo { get; init; } = "";
    public string Idioma { get; init; } = "pt";
    public bool AtalhoAreaDeTrabalho { get; init; }
    public bool AtalhoMenuIniciar { get; init; }
    public bool IniciarComWindows { get; init; }
    public bool AceitouTermos { get; init; }
}
