namespace DranoDex.Nucleo;

/// <summary>As resoluções que a tela de configurações oferece.</summary>
public static class Resolucoes
{
    /// <summary>Modos distintos que cabem na nativa (incluída sempre), do maior para o menor.</summary>
    public static List<(int, int)> ParaMonitor(int largura, int altura, IEnumerable<(int Largura, int Altura)> suportadas) =>
        suportadas.Where(r => r.Largura <= largura && r.Altura <= altura)
            .Append((Largura: largura, Altura: altura))
            .Distinct()
            .OrderByDescending(r => (long)r.Largura * r.Altura)
            .ThenByDescending(r => r.Largura)
            .Select(r => (r.Largura, r.Altura))
            .ToList();
}
