/*
 * Updates the launcher's own executable. It asks the server for the published version, SHA-256 and
 * size, hashes the exe on disk, and treats any difference in hash as a new version. Executar first
 * clears a leftover ".antigo" from an earlier swap. It then downloads to ".novo" while hashing,
 * and accepts the file only if both size and hash match. Next it calls carregarBibliotecas, moves
 * the current exe aside to ".antigo" and puts ".novo" in its place. Cancelling ct propagates as an
 * exception; failures in the lookup, download or swap are logged and returned as Falhou.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace DranoDex.Nucleo;

/// <summary>Launcher publicado (GET api/launcher).</summary>
public sealed record InfoLauncher(string Versao, string Sha256, long Tamanho);

/// <summary>
/// SemNovidade covers both a matching hash and a 404; Falhou covers a failed lookup, a rejected or
/// failed download, and a failed swap.
/// </summary>
public enum ResultadoAutoAtualizacao { SemNovidade, Instalada, Falhou }

/// <summary>Troca o exe do launcher pelo publicado; o antigo fica ao lado até a próxima abertura.</summary>
public sealed class AutoAtualizacao
{
    private readonly HttpClient _http;
    private readonly EnderecosServidor _enderecos;
    private readonly Registro _log;

    /// <summary>caminhos fica de fora: tudo mora ao lado do exe atual.</summary>
    public AutoAtualizacao(HttpClient http, EnderecosServidor enderecos, CaminhosLauncher caminhos, Registro log)
    {
        _http = http;
        _enderecos = enderecos;
        _log = log;
    }

    /// <summary>Info do publicado se o SHA-256 dele difere do exe atual; null se igual ou sem publicação (404). Outras falhas lançam.</summary>
    public async Task<InfoLauncher?> ProcurarVersaoNova(string exeAtual, CancellationToken ct)
    {
        using var resposta = await _http.GetAsync(_enderecos.Launcher, ct);
        // A 404 means nothing is published and counts as no news; any other non-success status
        // throws on the next line.
        if (resposta.StatusCode == HttpStatusCode.NotFound) return null;
        resposta.EnsureSuccessStatusCode();
        var info = await resposta.Content.ReadFromJsonAsync<InfoLauncher>(ct);
        // A record with an empty version or hash, or a size of zero or less, is raised as a JSON
        // error, so Executar logs it as a failed lookup.
        if (info is not { Versao.Length: > 0, Sha256.Length: > 0, Tamanho: > 0 })
            throw new System.Text.Json.JsonException("Resposta de api/launcher incompleta.");
        await using var exe = File.OpenRead(exeAtual);
        // Hex from ToHexString is uppercase, so the comparison ignores case to accept a lowercase
        // server hash.
        var atual = Convert.ToHexString(await SHA256.HashDataAsync(exe, ct));
        return string.Equals(atual, info.Sha256, StringComparison.OrdinalIgnoreCase) ? null : info;
    }

    /// <summary>
    /// Procura, baixa e confere o exe novo, carrega as bibliotecas e troca os arquivos.
    /// Só Instalada troca algo; o motivo de qualquer outro resultado vai para o log.
    /// </summary>
    public async Task<ResultadoAutoAtualizacao> Executar(string exeAtual, Action aoComecar,
        Action<long, long> progresso, CancellationToken ct, Action carregarBibliotecas)
    {
        var antigo = exeAtual + ".antigo";
        // A locked leftover only produces a warning, because the later move with overwrite set
        // replaces it anyway.
        try { File.Delete(antigo); }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            _log.Aviso("Launcher antigo não foi apagado: " + Registro.Descrever(erro));
        }

        InfoLauncher? info;
        try { info = await ProcurarVersaoNova(exeAtual, ct); }
        catch (Exception erro) when (!ct.IsCancellationRequested)
        {
            _log.Aviso("Consulta da versão do launcher falhou: " + Registro.Descrever(erro));
            return ResultadoAutoAtualizacao.Falhou;
        }
        if (info == null)
        {
            _log.Info("Launcher em dia.");
            return ResultadoAutoAtualizacao.SemNovidade;
        }

        // Runs only once a download is really about to start, never for SemNovidade or Falhou at
        // lookup.
        aoComecar();
        _log.Info($"Baixando o launcher {info.Versao}.");
        var novo = exeAtual + ".novo";
        try
        {
            var (tamanho, hash) = await Baixar(novo, info.Tamanho, progresso, ct);
            // Both checks are needed: a body cut short can never match the size, and a same-size
            // body with different bytes fails on the hash.
            if (tamanho != info.Tamanho || !string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _log.Erro($"Launcher baixado não confere ({tamanho} bytes, SHA-256 {hash}; esperado {info.Tamanho}, {info.Sha256}).");
                File.Delete(novo);
                return ResultadoAutoAtualizacao.Falhou;
            }
        }
        catch (Exception erro)
        {
            try { File.Delete(novo); } catch (IOException) { }
            // The partial ".novo" is removed first; a cancel is then rethrown, so the caller sees
            // the cancellation rather than Falhou.
            if (erro is OperationCanceledException && ct.IsCancellationRequested) throw;
            _log.Erro("Download do launcher falhou", erro);
            return ResultadoAutoAtualizacao.Falhou;
        }

        // After the swap the exe file is another program: everything must already be in memory.
        carregarBibliotecas();
        try
        {
            // The running exe is moved aside rather than overwritten, and the true flag replaces a
            // ".antigo" that could not be deleted earlier.
            File.Move(exeAtual, antigo, true);
            try { File.Move(novo, exeAtual); }
            catch
            {
                // If placing the new file fails, the old exe is moved back so the path still holds
                // a launcher, then the error reaches the outer catch.
                File.Move(antigo, exeAtual);
                throw;
            }
        }
        catch (Exception erro)
        {
            _log.Erro("Troca do exe do launcher falhou", erro);
            try { File.Delete(novo); } catch (IOException) { }
            return ResultadoAutoAtualizacao.Falhou;
        }
        _log.Info($"Launcher {info.Versao} instalado; reabrindo.");
        return ResultadoAutoAtualizacao.Instalada;
    }

    private async Task<(long Tamanho, string Hash)> Baixar(string destino, long total,
        Action<long, long> progresso, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body, so progress is reported as the bytes arrive
        // instead of after a full buffer.
        using var resposta = await _http.GetAsync(_enderecos.LauncherArquivo, HttpCompletionOption.ResponseHeadersRead, ct);
        resposta.EnsureSuccessStatusCode();
        await using var origem = await resposta.Content.ReadAsStreamAsync(ct);
        await using var arquivo = File.Create(destino);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long feito = 0;
        int lidos;
        // The same bytes that are written are hashed, so the returned hash describes the file.
        // progresso gets the running count and the expected total, for example (81920, total)
        // after the first full chunk.
        while ((lidos = await origem.ReadAsync(buffer, ct)) > 0)
        {
            await arquivo.WriteAsync(buffer.AsMemory(0, lidos), ct);
            hash.AppendData(buffer, 0, lidos);
            feito += lidos;
            progresso(feito, total);
        }
        return (feito, Convert.ToHexString(hash.GetHashAndReset()));
    }
}
