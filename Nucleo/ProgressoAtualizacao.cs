namespace DranoDex.Nucleo;

public enum EtapaAtualizacao { Verificando, Baixando, AtualizandoLauncher, MovendoPasta, Apagando }

/// <summary>Um relatório de progresso de conferência, download, troca do launcher ou mudança de pasta.</summary>
public readonly record struct ProgressoAtualizacao(EtapaAtualizacao Etapa, long BytesFeitos, long BytesTotal, int ArquivosFeitos, int ArquivosTotal);
