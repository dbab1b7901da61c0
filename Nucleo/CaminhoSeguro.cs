namespace DranoDex.Nucleo;

/// <summary>Caminhos vindos da rede nunca saem da pasta do jogo.</summary>
public static class CaminhoSeguro
{
    /// <summary>Caminho completo de relativo dentro de pasta; lança se for absoluto ou sair dela.</summary>
    public static string ResolverDentro(string pasta, string relativo)
    {
        if (string.IsNullOrWhiteSpace(relativo) || Path.IsPathRooted(relativo) || relativo.Contains(':'))
            throw new ArgumentException($"Caminho inválido: {relativo}");
        var raiz = NormalizarPasta(pasta);
        var completo = Path.GetFullPath(Path.Combine(raiz, relativo.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        if (!completo.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Caminho fora da pasta: {relativo}");
        return completo;
    }

    /// <summary>Caminho completo, sem separador no fim.</summary>
    public static string NormalizarPasta(string pasta) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta));
}
