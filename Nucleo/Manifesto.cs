using System.Text.Json;

namespace DranoDex.Nucleo;

/// <summary>Um arquivo do jogo na lista do servidor: caminho relativo com '/', tamanho e SHA-256.</summary>
public sealed record ArquivoManifesto(string Caminho, long Tamanho, string Sha256);

/// <summary>A lista de arquivos de uma versão do jogo.</summary>
public sealed record Manifesto(string Versao, string Executavel, int Protocolo, List<ArquivoManifesto> Arquivos)
{
    /// <summary>Lê e confere a lista inteira; com qualquer problema lança ManifestoInvalidoException.</summary>
    public static Manifesto Ler(string json)
    {
        var manifesto = JsonSerializer.Deserialize<Manifesto>(json, JsonSerializerOptions.Web)
            ?? throw new ManifestoInvalidoException(["Manifesto vazio."]);
        var problemas = manifesto.Problemas();
        if (problemas.Count > 0) throw new ManifestoInvalidoException(problemas);
        return manifesto;
    }

    /// <summary>Todos os problemas da lista, não só o primeiro.</summary>
    public List<string> Problemas()
    {
        var problemas = new List<string>();
        if (string.IsNullOrWhiteSpace(Versao)) problemas.Add("Versão vazia.");
        if (string.IsNullOrWhiteSpace(Executavel)) problemas.Add("Executável vazio.");
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arquivo in Arquivos ?? [])
        {
            if (arquivo?.Caminho is not { } caminho || !CaminhoSeguroRelativo(caminho))
            {
                problemas.Add($"Caminho inseguro: {arquivo?.Caminho}");
                continue;
            }
            if (!vistos.Add(caminho.Replace('\\', '/'))) problemas.Add($"Caminho repetido: {caminho}");
            if (arquivo.Tamanho < 0) problemas.Add($"Tamanho negativo: {caminho}");
            if (arquivo.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit)) problemas.Add($"SHA-256 inválido: {caminho}");
        }
        if (!string.IsNullOrWhiteSpace(Executavel) && !vistos.Contains(Executavel.Replace('\\', '/')))
            problemas.Add($"Executável fora da lista: {Executavel}");
        return problemas;
    }

    private static bool CaminhoSeguroRelativo(string caminho)
    {
        try { CaminhoSeguro.ResolverDentro(Path.GetTempPath(), caminho); return true; }
        catch (ArgumentException) { return false; }
    }
}

/// <summary>A lista de arquivos recebida tem problemas; nenhum deles vira download.</summary>
public sealed class ManifestoInvalidoException(List<string> problemas)
    : Exception("Manifesto inválido: " + string.Join("; ", problemas))
{
    public List<string> Problemas { get; } = problemas;
}
