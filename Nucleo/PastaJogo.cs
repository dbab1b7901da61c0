namespace DranoDex.Nucleo;

/// <summary>Regras da pasta de instalação do jogo e da marca que o launcher deixa nela.</summary>
public static class PastaJogo
{
    public const string NomePadrao = "Draledor";
    public const string Marca = ".dranodex";

    /// <summary>O problema da pasta, em português, ou null se ela serve.</summary>
    public static string? Avaliar(string pasta, CaminhosLauncher caminhos)
    {
        if (string.IsNullOrWhiteSpace(pasta) || !Path.IsPathFullyQualified(pasta))
            return "Escolha uma pasta com o caminho completo, começando pelo disco.";
        var completa = CaminhoSeguro.NormalizarPasta(pasta);
        if (Dentro(completa, CaminhoSeguro.NormalizarPasta(caminhos.PastaDados)))
            return "Essa pasta é do próprio launcher. Escolha outra.";
        if (Path.GetPathRoot(completa) is { } raiz && CaminhoSeguro.NormalizarPasta(raiz) == completa)
            return "Não dá para instalar na raiz do disco. Escolha uma pasta.";
        if (PastasDoSistema().Any(s => Dentro(completa, s)))
            return "Essa é uma pasta do sistema. Escolha outra.";
        try
        {
            if (Directory.Exists(completa) && !TemMarca(completa) && Directory.EnumerateFileSystemEntries(completa).Any())
                return "Essa pasta já tem outros arquivos. Escolha uma pasta vazia ou uma nova.";
        }
        catch (UnauthorizedAccessException) { return "Sem acesso a essa pasta. Escolha outra."; }
        return null;
    }

    /// <summary>Acrescenta a pasta Draledor, a não ser que a escolhida já seja a do jogo.</summary>
    public static string AjustarEscolha(string escolhida)
    {
        var pasta = CaminhoSeguro.NormalizarPasta(escolhida);
        bool vazia;
        // A folder that can't be listed is returned as it is, for Avaliar to refuse.
        try { vazia = Vazia(pasta); }
        catch (UnauthorizedAccessException) { return pasta; }
        if (string.Equals(Path.GetFileName(pasta), NomePadrao, StringComparison.OrdinalIgnoreCase) || TemMarca(pasta) || vazia)
            return pasta;
        return Path.Combine(pasta, NomePadrao);
    }

    public static bool TemMarca(string pasta) => File.Exists(Path.Combine(pasta, Marca));

    /// <summary>Cria a pasta com a marca do launcher.</summary>
    public static void Marcar(string pasta)
    {
        Directory.CreateDirectory(pasta);
        var marca = Path.Combine(pasta, Marca);
        if (!File.Exists(marca)) File.WriteAllText(marca, "DranoDex");
    }

    /// <summary>Todos os arquivos abaixo da pasta (caminhos completos); vazia se ela não existe.</summary>
    public static List<string> ListarArquivos(string pasta) => Directory.Exists(pasta)
        ? Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories).ToList()
        : [];

    internal static bool Vazia(string pasta) => Directory.Exists(pasta) && !Directory.EnumerateFileSystemEntries(pasta).Any();

    /// <summary>pasta é pai ou fica dentro dele (caminhos já normalizados).</summary>
    internal static bool Dentro(string pasta, string pai) =>
        string.Equals(pasta, pai, StringComparison.OrdinalIgnoreCase)
        || pasta.StartsWith(pai + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> PastasDoSistema() =>
        new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
        .Select(Environment.GetFolderPath)
        .Where(p => p.Length > 0)
        .Select(CaminhoSeguro.NormalizarPasta);
}
