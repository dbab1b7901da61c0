/*
 * Checks a game folder against a manifest and downloads what is missing or different, keeping a
 * per-folder JSON record under PastaDados/verificacao. Verificar reads that record and sorts each
 * manifest file into download, trusted from the record, or to be hashed. It hashes the last group,
 * lists installed files the manifest dropped, saves the new record and returns the plan. Aplicar
 * takes that result, downloads each file through a ".baixando" temporary, deletes the leftovers
 * and saves the record in all cases. MoverRegistro lets a moved or copied folder keep its record,
 * since the record's name comes from the folder path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DranoDex.Nucleo;

/// <summary>
/// Confere a pasta do jogo contra o manifesto e baixa o que falta. Guarda, por pasta, o que conferiu
/// da última vez (tamanho, data de escrita e SHA-256 de cada arquivo, e quais o launcher instalou).
/// </summary>
public sealed class Atualizador(CaminhosLauncher caminhos, Baixador baixador, Registro log)
{
    /// <summary>
    /// Monta o plano. A conferência normal só calcula o SHA-256 dos arquivos que mudaram desde a
    /// última; a forçada (reparar) calcula de todos.
    /// </summary>
    public Task<ResultadoVerificacao> Verificar(string pasta, Manifesto manifesto, bool forcarTudo,
        IProgress<ProgressoAtualizacao> progresso, CancellationToken ct) => Task.Run(async () =>
    {
        var anterior = Ler(pasta);
        var estado = new EstadoPasta();
        var baixar = new List<ArquivoManifesto>();
        var conferir = new List<(ArquivoManifesto Arquivo, FileInfo Info)>();
        foreach (var arquivo in manifesto.Arquivos)
        {
            var info = new FileInfo(CaminhoSeguro.ResolverDentro(pasta, arquivo.Caminho));
            // A missing file or one whose length differs from the manifest is downloaded without
            // hashing it first.
            if (!info.Exists || info.Length != arquivo.Tamanho) baixar.Add(arquivo);
            else if (!forcarTudo && anterior.Arquivos.TryGetValue(Chave(arquivo.Caminho), out var visto)
                && visto.Tamanho == info.Length && visto.Escrita == info.LastWriteTimeUtc)
                Anotar(estado, arquivo, visto, baixar);
            else conferir.Add((arquivo, info));
        }

        // Total counts only the bytes to be hashed; for example, files of 3 MB and 5 MB give 8 MB,
        // and feitos grows by each chunk that Hashear reads.
        long total = conferir.Sum(c => c.Info.Length), feitos = 0;
        var arquivosFeitos = 0;
        void Relatar() => progresso.Report(new(EtapaAtualizacao.Verificando, feitos, total, arquivosFeitos, conferir.Count));
        Relatar();
        foreach (var (arquivo, info) in conferir)
        {
            var hash = await Hashear(info.FullName, n => { feitos += n; Relatar(); }, ct);
            Anotar(estado, arquivo, new(info.Length, info.LastWriteTimeUtc, hash), baixar);
            arquivosFeitos++;
        }

        // What the launcher installed before stays known while it exists; what the manifest no
        // longer lists goes away.
        foreach (var chave in anterior.Instalados)
            if (File.Exists(CaminhoSeguro.ResolverDentro(pasta, chave))) estado.Instalados.Add(chave);
        // Compared ignoring case, like the record's own keys.
        var nomes = manifesto.Arquivos.Select(a => Chave(a.Caminho)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only entries in Instalados are candidates, so a file the launcher never installed or
        // confirmed is never planned for deletion.
        var apagar = estado.Instalados.Where(c => !nomes.Contains(c)).ToList();

        // The record is saved here even if the plan is never applied, because it describes what is
        // on disk now.
        Salvar(pasta, estado);
        log.Info($"Pasta conferida ({(forcarTudo ? "todos os arquivos" : "só os alterados")}, {conferir.Count} calculados): {baixar.Count} a baixar, {apagar.Count} a apagar.");
        return new ResultadoVerificacao(manifesto, new PlanoAtualizacao(baixar, apagar));
    }, ct);

    /// <summary>Baixa o plano para a pasta (criada com a marca) e apaga o que sobrou.</summary>
    public Task Aplicar(string pasta, ResultadoVerificacao verificacao, IProgress<ProgressoAtualizacao> progresso,
        CancellationToken ct) => Task.Run(async () =>
    {
        // The folder is marked before any download, and Instalador.Desinstalar deletes only marked
        // folders.
        PastaJogo.Marcar(pasta);
        // Starts from the record that Verificar saved and updates it file by file.
        var estado = Ler(pasta);
        var plano = verificacao.Plano;
        long feitos = 0;
        var arquivosFeitos = 0;
        void Relatar() => progresso.Report(new(EtapaAtualizacao.Baixando, feitos, plano.BytesBaixar, arquivosFeitos, plano.Baixar.Count));
        // The finally keeps the record of files already downloaded when a later download fails or
        // is cancelled, so the next check does not hash them again.
        try
        {
            Relatar();
            foreach (var arquivo in plano.Baixar)
            {
                var destino = CaminhoSeguro.ResolverDentro(pasta, arquivo.Caminho);
                // The temporary sits next to the destination, so an unfinished download never
                // carries the final name.
                var temporario = destino + ".baixando";
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                // Baixar deletes its own file when it fails; only a failed move leaves it here.
                await baixador.Baixar(verificacao.Manifesto.Versao, arquivo, temporario, n => { feitos += n; Relatar(); }, ct);
                try { File.Move(temporario, destino, true); }
                catch
                {
                    // Cleanup ignores a second IOException so that the move's own error is the one
                    // rethrown.
                    try { File.Delete(temporario); } catch (IOException) { }
                    throw;
                }
                var info = new FileInfo(destino);
                // The manifest's hash is stored without rehashing, while size and write time come
                // from disk after the move, so the next Verificar trusts this file.
                estado.Arquivos[Chave(arquivo.Caminho)] = new(info.Length, info.LastWriteTimeUtc, arquivo.Sha256);
                estado.Instalados.Add(Chave(arquivo.Caminho));
                arquivosFeitos++;
                Relatar();
            }
            progresso.Report(new(EtapaAtualizacao.Apagando, 0, 0, 0, plano.Apagar.Count));
            foreach (var chave in plano.Apagar)
            {
                File.Delete(CaminhoSeguro.ResolverDentro(pasta, chave));
                estado.Instalados.Remove(chave);
                estado.Arquivos.Remove(chave);
            }
        }
        finally { Salvar(pasta, estado); }
        log.Info($"Versão {verificacao.Manifesto.Versao} aplicada: {plano.Baixar.Count} baixados, {plano.Apagar.Count} apagados.");
    }, ct);

    /// <summary>Leva o registro de uma pasta para outra (pasta movida não é recalculada); copiar mantém o de origem.</summary>
    internal static void MoverRegistro(CaminhosLauncher caminhos, string origem, string destino, bool copiar)
    {
        string de = ArquivoRegistro(caminhos, origem), para = ArquivoRegistro(caminhos, destino);
        // With no source record, the destination's old record is deleted, and every file in that
        // folder is hashed again.
        if (File.Exists(de))
        {
            File.Copy(de, para, true);
            if (!copiar) File.Delete(de);
        }
        else if (File.Exists(para)) File.Delete(para);
    }

    private static void Anotar(EstadoPasta estado, ArquivoManifesto arquivo, EstadoArquivo visto, List<ArquivoManifesto> baixar)
    {
        estado.Arquivos[Chave(arquivo.Caminho)] = visto;
        // The hash check ignores case because Hashear returns uppercase hex; a mismatch means the
        // file is downloaded again.
        if (visto.Sha256.Equals(arquivo.Sha256, StringComparison.OrdinalIgnoreCase)) estado.Instalados.Add(Chave(arquivo.Caminho));
        else baixar.Add(arquivo);
    }

    private static async Task<string> Hashear(string caminho, Action<int> lidos, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // FileShare.ReadWrite lets the hash read files that another process holds open for
        // writing.
        await using var fluxo = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
        var buffer = new byte[1 << 20];
        int n;
        while ((n = await fluxo.ReadAsync(buffer, ct)) > 0)
        {
            sha.AppendData(buffer, 0, n);
            lidos(n);
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>
    /// Keys use forward slashes, so "a\b" and "a/b" map to the same entry.
    /// </summary>
    private static string Chave(string caminho) => caminho.Replace('\\', '/');

    /// <summary>Um arquivo JSON por pasta, com o nome tirado do caminho normalizado.</summary>
    private static string ArquivoRegistro(CaminhosLauncher caminhos, string pasta)
    {
        // Uppercasing the normalized path gives folders that differ only in case the same record;
        // the name is the first 32 hex characters of the hash.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(CaminhoSeguro.NormalizarPasta(pasta).ToUpperInvariant()));
        return Path.Combine(caminhos.PastaDados, "verificacao", Convert.ToHexString(hash)[..32] + ".json");
    }

    private EstadoPasta Ler(string pasta)
    {
        var arquivo = ArquivoRegistro(caminhos, pasta);
        // A missing or unreadable record yields an empty state, so every file with the right size
        // gets hashed.
        if (!File.Exists(arquivo)) return new();
        try { return JsonSerializer.Deserialize<EstadoPasta>(File.ReadAllText(arquivo)) ?? new(); }
        catch (Exception erro) when (erro is IOException or JsonException or UnauthorizedAccessException)
        {
            log.Aviso("Registro da pasta do jogo ilegível; tudo será conferido: " + Registro.Descrever(erro));
            return new();
        }
    }

    private void Salvar(string pasta, EstadoPasta estado)
    {
        var arquivo = ArquivoRegistro(caminhos, pasta);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            File.WriteAllText(arquivo, JsonSerializer.Serialize(estado));
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged; the next check then hashes the files again.
            log.Aviso("Registro da pasta do jogo não foi salvo: " + Registro.Descrever(erro));
        }
    }

    private sealed record EstadoArquivo(long Tamanho, DateTime Escrita, string Sha256);

    /// <summary>
    /// Populate fills the get-only collections during reading, so loaded entries keep their
    /// case-insensitive comparers.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    private sealed class EstadoPasta
    {
        public Dictionary<string, EstadoArquivo> Arquivos { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Arquivos que o launcher instalou (ou conferiu iguais ao manifesto): só esses ele apaga.</summary>
        public HashSet<string> Instalados { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
