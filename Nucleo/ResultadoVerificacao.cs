namespace DranoDex.Nucleo;

/// <summary>O que falta baixar e o que sobrou para apagar (caminhos relativos) numa pasta do jogo.</summary>
public sealed record PlanoAtualizacao(List<ArquivoManifesto> Baixar, List<string> Apagar)
{
    public long BytesBaixar => Baixar.Sum(a => a.Tamanho);
    public bool EstaAtualizado => Baixar.Count == 0 && Apagar.Count == 0;
}

/// <summary>Resultado de Atualizador.Verificar: o plano e o manifesto a que ele se refere.</summary>
public sealed record ResultadoVerificacao(Manifesto Manifesto, PlanoAtualizacao Plano);
