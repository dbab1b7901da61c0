/*
 * Turns codes, counts, sizes and percentages into the Portuguese strings the interface shows.
 * Every Nome* method goes through one shared table, and a code missing from it comes back
 * unchanged, so an unknown option shows its raw code instead of failing. Byte sizes go through
 * Formatos.Bytes, percentages are clamped and rounded down, and file counts pick singular or
 * plural.
 */
namespace DranoDex.Nucleo;

/// <summary>Textos da interface, em português.</summary>
public static class Textos
{
    /// <summary>
    /// One table serves every Nome* method below, so a code gets the same label in whichever list
    /// it appears, and two lists cannot give the same code different labels.
    /// </summary>
    private static readonly Dictionary<string, string> Nomes = new()
    {
        ["pt"] = "Português (Brasil)", ["es"] = "Español (em breve)",
        ["auto"] = "Automática", ["baixa"] = "Baixa", ["media"] = "Média", ["alta"] = "Alta",
        ["ultra"] = "Ultra", ["personalizada"] = "Personalizada",
        ["desligado"] = "Desligado", ["fsr1"] = "AMD FSR 1", ["fsr2"] = "AMD FSR 2", ["dlss"] = "NVIDIA DLSS",
        ["qualidade"] = "Qualidade", ["equilibrado"] = "Equilibrado", ["desempenho"] = "Desempenho",
        ["ultradesempenho"] = "Ultra desempenho",
        ["fxaa"] = "FXAA", ["smaa"] = "SMAA", ["msaa2"] = "MSAA 2x", ["msaa4"] = "MSAA 4x", ["msaa8"] = "MSAA 8x", ["taa"] = "TAA",
        ["janela"] = "Janela", ["semborda"] = "Janela sem bordas", ["telacheia"] = "Tela cheia",
    };

    public static string Rodape(string versao) => $"DranoDex {versao}";
    public static string VersaoLauncher(string versao) => $"Versão do launcher: {versao}";
    public static string LauncherAtualizadoPara(string versao) => $"Launcher atualizado para a versão {versao}.";
    public static string NotificacaoLauncherAtualizado(string versao) => $"O launcher foi atualizado para a versão {versao}.";
    public static string NotificacaoJogoAtualizado(string versao) => $"O Draledor foi atualizado para a versão {versao}. Bom jogo!";

    /// <summary>Espaço previsto e livre; um tamanho desconhecido vira "desconhecido".</summary>
    public static string EspacoTexto(long? necessario, long? livre) =>
        $"Espaço necessário: {TamanhoOu(necessario)} · Livre no disco: {TamanhoOu(livre)}";

    public static string Atualizado(string versao) => $"Jogo em dia (versão {versao}).";
    public static string AtualizacaoObrigatoria(string versao) => $"A versão {versao} é obrigatória. Clique em JOGAR para atualizar.";
    public static string ObrigatoriaAoFecharJogo(string versao) => $"A versão {versao} é obrigatória e será instalada quando o jogo fechar.";
    public static string ProntaAoFecharJogo(string versao) => $"A versão {versao} está pronta e será instalada quando o jogo fechar.";
    /// <summary>
    /// The plural test is repeated here for the adjective: 1 gives "1 arquivo antigo para remover",
    /// 3 gives "3 arquivos antigos para remover".
    /// </summary>
    public static string SoLimpeza(int arquivos) => $"{Arquivos(arquivos)} antigo{(arquivos == 1 ? "" : "s")} para remover. Clique em JOGAR.";
    public static string InstalacaoNecessaria(int arquivos, long bytes) => $"Jogo não instalado: {Arquivos(arquivos)} ({Formatos.Bytes(bytes)}) para baixar. Clique em JOGAR.";
    public static string AtualizacaoDisponivel(int arquivos, long bytes) => $"Atualização disponível: {Arquivos(arquivos)} ({Formatos.Bytes(bytes)}). Clique em JOGAR.";

    public static string InstalandoVersao(string versao, double porcentagem) => $"Instalando a versão {versao}... {Porcento(porcentagem)}";
    public static string AtualizandoPara(string versao, double porcentagem) => $"Atualizando para a versão {versao}... {Porcento(porcentagem)}";
    public static string VerificandoPorcentagem(double porcentagem) => $"Conferindo arquivos... {Porcento(porcentagem)}";

    /// <summary>
    /// Only the two byte counts are formatted here; velocidade and restante must arrive as finished
    /// text.
    /// </summary>
    public static string DetalheDownloadArquivos(int feitos, int total, long bytesFeitos, long bytesTotal, string velocidade, string restante) =>
        $"Arquivo {feitos} de {total} · {Formatos.Bytes(bytesFeitos)} de {Formatos.Bytes(bytesTotal)} · {velocidade} · faltam {restante}";

    public static string AtualizandoLauncherProgresso(long feitos, long total) => $"{Formatos.Bytes(feitos)} de {Formatos.Bytes(total)}";

    public static string NomeIdioma(string codigo) => Nome(codigo);
    public static string NomeQualidade(string codigo) => Nome(codigo);
    public static string NomeUpscaling(string codigo) => Nome(codigo);
    public static string NomeModoUpscaling(string codigo) => Nome(codigo);
    public static string NomeAntiSerrilhado(string codigo) => Nome(codigo);
    public static string NomeSombras(string codigo) => Nome(codigo);
    public static string NomeTexturas(string codigo) => Nome(codigo);
    public static string NomeDistanciaVisao(string codigo) => Nome(codigo);
    public static string NomeModoTela(string codigo) => Nome(codigo);
    /// <summary>
    /// Zero is the value that means no limit; any other number is shown as is, e.g. 144 gives "144
    /// FPS".
    /// </summary>
    public static string NomeFps(int limite) => limite == 0 ? "Sem limite" : $"{limite} FPS";

    /// <summary>
    /// Every value other than FecharDepois, including values outside the enum's named members, gets
    /// the tray label.
    /// </summary>
    public static string NomeAcaoAoAbrirJogo(AcaoAoAbrirJogo acao) => acao switch
    {
        AcaoAoAbrirJogo.FecharDepois => "Fechar o launcher",
        _ => "Minimizar para a bandeja",
    };

    /// <summary>
    /// GetValueOrDefault falls back to the key itself, so "xyz" is shown as "xyz".
    /// </summary>
    private static string Nome(string codigo) => Nomes.GetValueOrDefault(codigo, codigo);
    private static string Arquivos(int n) => n == 1 ? "1 arquivo" : $"{n} arquivos";
    /// <summary>
    /// Clamping and then rounding down means 99.9 shows "99%", so "100%" appears only at the very
    /// end; -5 shows "0%" and 140 shows "100%".
    /// </summary>
    private static string Porcento(double valor) => $"{Math.Floor(Math.Clamp(valor, 0, 100)):0}%";
    /// <summary>
    /// Only null becomes "desconhecido"; zero is still formatted as a size.
    /// </summary>
    private static string TamanhoOu(long? bytes) => bytes is { } b ? Formatos.Bytes(b) : "desconhecido";
}
