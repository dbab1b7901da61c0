namespace DranoDex.Nucleo;

/// <summary>Leva a pasta do jogo para outro lugar sem perder a de origem se algo falhar.</summary>
public static class MovedorPastaJogo
{
    /// <summary>O problema da mudança, em português, ou null se ela pode ser feita.</summary>
    public static string? Validar(string origem, string destino, CaminhosLauncher caminhos)
    {
        var de = CaminhoSeguro.NormalizarPasta(origem);
        var para = CaminhoSeguro.NormalizarPasta(destino);
        if (PastaJogo.Dentro(para, de) || PastaJogo.Dentro(de, para))
            return "A pasta nova não pode ficar dentro da pasta atual do jogo, nem o contrário.";
        if (PastaJogo.Avaliar(destino, caminhos) is { } problema) return problema;
        if (MesmoVolume(de, para)) return null;
        var necessario = PastaJogo.ListarArquivos(de).Sum(f => new FileInfo(f).Length);
        if (Instalador.Livre(para) is not { } livre) return null;   // unknown space fits
        return livre < necessario
            ? $"Não há espaço suficiente no disco de destino: são necessários {Formatos.Bytes(necessario)} e há {Formatos.Bytes(livre)} livres."
            : null;
    }

    /// <summary>
    /// No mesmo disco, renomeia (uma pasta vazia no destino sai antes); senão copia com
    /// progresso(feitos, total) e apaga a origem (a não ser com manterOrigem). Falha ou
    /// cancelamento desfaz a cópia, deixa a origem inteira e relança.
    /// </summary>
    public static Task Mover(string origem, string destino, CaminhosLauncher caminhos, Action<long, long> progresso,
        CancellationToken ct, IReadOnlyList<TimeSpan>? esperas, Registro log, bool manterOrigem) => Task.Run(async () =>
    {
        origem = CaminhoSeguro.NormalizarPasta(origem);
        destino = CaminhoSeguro.NormalizarPasta(destino);
        esperas ??= Baixador.EsperasPadrao;
        if (PastaJogo.Vazia(destino)) Directory.Delete(destino);
        // A destination that already holds an install (with the mark) is merged by copying.
        if (!manterOrigem && MesmoVolume(origem, destino) && !Directory.Exists(destino))
        {
            // The game or an antivirus may hold a file for a moment: try again after each wait.
            for (var tentativa = 0; ; tentativa++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    Directory.Move(origem, destino);
                    break;
                }
                catch (Exception erro) when (erro is IOException or UnauthorizedAccessException && tentativa < esperas.Count)
                {
                    log.Aviso($"Renomear a pasta do jogo falhou (tentativa {tentativa + 1}): {Registro.Descrever(erro)}");
                    await Task.Delay(esperas[tentativa], ct);
                }
            }
        }
        else
        {
            await Copiar(origem, destino, progresso, ct);
            if (!manterOrigem)
            {
                try { Directory.Delete(origem, true); }
                catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
                {
                    log.Aviso("A pasta antiga do jogo não foi apagada por inteiro: " + Registro.Descrever(erro));
                }
            }
        }
        try { Atualizador.MoverRegistro(caminhos, origem, destino, copiar: manterOrigem); }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            log.Aviso("O registro da pasta do jogo não foi junto; ela será conferida de novo: " + Registro.Descrever(erro));
        }
        log.Info($"Pasta do jogo {(manterOrigem ? "copiada" : "movida")} de {origem} para {destino}.");
    }, ct);

    /// <summary>Copia tudo mantendo a data de escrita (o registro do Atualizador continua valendo).</summary>
    private static async Task Copiar(string origem, string destino, Action<long, long> progresso, CancellationToken ct)
    {
        var arquivos = PastaJogo.ListarArquivos(origem);
        var total = arquivos.Sum(f => new FileInfo(f).Length);
        long feitos = 0;
        var criada = !Directory.Exists(destino);
        var copiados = new List<string>();
        var buffer = new byte[1 << 20];
        progresso(0, total);
        try
        {
            foreach (var arquivo in arquivos)
            {
                var alvo = Path.Combine(destino, Path.GetRelativePath(origem, arquivo));
                Directory.CreateDirectory(Path.GetDirectoryName(alvo)!);
                copiados.Add(alvo);
                await using (var de = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 1, true))
                await using (var para = new FileStream(alvo, FileMode.Create, FileAccess.Write, FileShare.None, 1, true))
                {
                    int n;
                    while ((n = await de.ReadAsync(buffer, ct)) > 0)
                    {
                        await para.WriteAsync(buffer.AsMemory(0, n), ct);
                        progresso(feitos += n, total);
                    }
                }
                File.SetLastWriteTimeUtc(alvo, File.GetLastWriteTimeUtc(arquivo));
            }
        }
        catch
        {
            try
            {
                if (criada) Directory.Delete(destino, true);
                else foreach (var alvo in copiados) File.Delete(alvo);
            }
            catch (Exception erro) when (erro is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private static bool MesmoVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(a), Path.GetPathRoot(b), StringComparison.OrdinalIgnoreCase);
}
