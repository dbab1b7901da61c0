namespace DranoDex.Nucleo;

/// <summary>Onde o launcher guarda seus arquivos, a partir de uma pasta raiz (LocalApplicationData).</summary>
public sealed class CaminhosLauncher(string raiz)
{
    /// <summary>Pasta do próprio launcher: exe instalado, launcher.json, log e sessão.</summary>
    public string PastaDados { get; } = Path.Combine(raiz, "DranoDex");
    public string Configuracao => Path.Combine(PastaDados, "launcher.json");
    public string Log => Path.Combine(PastaDados, "launcher.log");
    public string Sessao => Path.Combine(PastaDados, "sessao.dat");
    /// <summary>Configurações do jogo, na pasta de dados dele.</summary>
    public string ConfigJogo { get; } = Path.Combine(raiz, "Draledor", "config-jogo.json");
    /// <summary>Pasta padrão do jogo, fora de PastaDados (que a desinstalação apaga).</summary>
    public string PastaJogoPadrao { get; } = Path.Combine(raiz, "Programs", "Draledor");
}
