/*
 * Downloads one game file with retries. Each attempt streams the body into destino while hashing
 * it, and fails if the body grows past the manifest size, ends short of it, or has a different
 * SHA-256. Baixar retries network, IO, data and timeout failures after the waits in esperas.
 * Progress is reported as byte deltas, and a failed attempt's bytes are given back. Any exit by
 * exception, including cancellation and running out of attempts, deletes destino.
 */
using System.Security.Cryptography;

namespace DranoDex.Nucleo;

/// <summary>Baixa um arquivo do jogo, conferindo tamanho e SHA-256, com algumas novas tentativas.</summary>
public sealed class Baixador(HttpClient http, EnderecosServidor enderecos, IReadOnlyList<TimeSpan>? esperas, Registro log)
{
    /// <summary>
    /// There is one retry per wait, so these three waits allow four attempts in total.
    /// </summary>
    internal static readonly IReadOnlyList<TimeSpan> EsperasPadrao = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10)];
    private readonly IReadOnlyList<TimeSpan> _esperas = esperas ?? EsperasPadrao;

    /// <summary>
    /// Grava o arquivo em destino. recebidos recebe a diferença de bytes (negativa quando uma
    /// tentativa falha), para o total nunca contar duas vezes. Esgotadas as tentativas, apaga
    /// destino e lança ErroDownloadException; o cancelamento passa direto.
    /// </summary>
    public async Task Baixar(string versao, ArquivoManifesto arquivo, string destino, Action<long> recebidos, CancellationToken ct)
    {
        try
        {
            for (var tentativa = 0; ; tentativa++)
            {
                // nesta holds only this attempt's bytes. For example, a failure after 40,000 bytes
                // reports -40,000, and the caller's total returns to its value before the attempt.
                long nesta = 0;
                try
                {
                    await Tentar(versao, arquivo, destino, n => { nesta += n; recebidos(n); }, ct);
                    return;
                }
                catch (Exception erro) when (!ct.IsCancellationRequested
                    && erro is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
                {
                    recebidos(-nesta);
                    log.Aviso($"Download de {arquivo.Caminho} falhou (tentativa {tentativa + 1}): {Registro.Descrever(erro)}");
                    // With N waits, attempt index N is the last one. The exception it throws
                    // passes through the outer catch, which deletes the file.
                    if (tentativa >= _esperas.Count)
                        throw new ErroDownloadException($"Não foi possível baixar o arquivo {arquivo.Caminho}. Verifique sua internet e tente de novo.");
                    // The wait observes ct, so cancelling during a pause ends the download at
                    // once.
                    await Task.Delay(_esperas[tentativa], ct).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            // Only an IOException from the delete is swallowed; throw keeps the original exception
            // for the caller.
            try { File.Delete(destino); } catch (IOException) { }
            throw;
        }
    }

    private async Task Tentar(string versao, ArquivoManifesto arquivo, string destino, Action<long> recebidos, CancellationToken ct)
    {
        using var resposta = await http.GetAsync(enderecos.Arquivo(versao, arquivo.Caminho), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resposta.EnsureSuccessStatusCode();
        await using var origem = await resposta.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        // The block closes the file before the final size and hash check.
        await using (var saida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
        {
            var buffer = new byte[1 << 16];
            int n;
            while ((n = await origem.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // The size is checked before writing, so an oversized body stops early. With
                // Tamanho 100 and 64-byte chunks, the second chunk brings total to 128 and throws
                // before it is written.
                if ((total += n) > arquivo.Tamanho) throw new InvalidDataException("Arquivo maior que o esperado.");
                sha.AppendData(buffer, 0, n);
                await saida.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                recebidos(n);
            }
        }
        // This catches a body that ended short or whose hash differs; the hex comparison ignores
        // case.
        if (total != arquivo.Tamanho || !Convert.ToHexString(sha.GetHashAndReset()).Equals(arquivo.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Arquivo corrompido (tamanho ou SHA-256 diferente).");
    }
}

/// <summary>Um arquivo não pôde ser baixado; Message é o texto para o jogador.</summary>
public sealed class ErroDownloadException(string mensagem) : Exception(mensagem);
