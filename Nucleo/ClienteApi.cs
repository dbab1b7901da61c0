using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DranoDex.Nucleo;

/// <summary>Resposta do manifesto condicional: NaoMudou (304 ou mesmo hash) vem sem Manifesto.</summary>
public sealed record RespostaManifesto(string? ETag, string? Hash, bool NaoMudou, Manifesto? Manifesto);

/// <summary>Resultado de criar conta ou reenviar a verificação: a mensagem vai para o jogador.</summary>
public sealed record ResultadoConta(bool Sucesso, string Mensagem);

/// <summary>Resultado da entrada: o ticket para abrir o jogo, ou o motivo da recusa.</summary>
public sealed record ResultadoEntrada
{
    public bool Sucesso { get; init; }
    public string Ticket { get; init; } = "";
    public string Servidor { get; init; } = "";
    public int Porta { get; init; }
    public SessaoSalva? Sessao { get; init; }
    public string? Erro { get; init; }
    /// <summary>426: o servidor pede uma versão mais nova.</summary>
    public bool Atualizar { get; init; }
    /// <summary>401 na entrada com a sessão salva: ela não vale mais.</summary>
    public bool SessaoInvalida { get; init; }
    /// <summary>403: o e-mail da conta ainda não foi verificado.</summary>
    public bool Verificar { get; init; }
}

/// <summary>Chamadas à API do servidor (JSON camelCase).</summary>
public sealed class ClienteApi(HttpClient http, EnderecosServidor enderecos, Registro log)
{
    private const string SemConexao = "Não foi possível falar com o servidor. Verifique sua internet e tente de novo.";
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>Corpo de qualquer resposta dos POSTs; cada chamada lê só os seus campos.</summary>
    private sealed record Corpo(string? Ticket = null, string? Servidor = null, int Porta = 0, SessaoSalva? Sessao = null,
        string? Erro = null, bool Verificar = false, string? Mensagem = null);

    /// <summary>O manifesto atual, conferido.</summary>
    public async Task<Manifesto> ObterManifesto(CancellationToken ct) =>
        Manifesto.Ler(await http.GetStringAsync(enderecos.Manifesto, ct));

    /// <summary>Manifesto só quando mudou: If-None-Match com o ETag e, sem 304, comparação pelo SHA-256 do corpo.</summary>
    public async Task<RespostaManifesto> ObterManifestoSeMudou(string? etag, string? hash, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, enderecos.Manifesto);
        if (etag != null) pedido.Headers.TryAddWithoutValidation("If-None-Match", etag);
        using var resposta = await http.SendAsync(pedido, ct);
        if (resposta.StatusCode == HttpStatusCode.NotModified) return new(etag, hash, true, null);
        resposta.EnsureSuccessStatusCode();
        var corpo = await resposta.Content.ReadAsByteArrayAsync(ct);
        var novoHash = Convert.ToHexStringLower(SHA256.HashData(corpo));
        var novaEtag = resposta.Headers.ETag?.ToString();
        return novoHash == hash
            ? new(novaEtag, hash, true, null)
            : new(novaEtag, novoHash, false, Manifesto.Ler(Encoding.UTF8.GetString(corpo)));
    }

    /// <summary>Protocolo do manifesto, 0 sem um.</summary>
    public static int ProtocoloDe(Manifesto? m) => m?.Protocolo ?? 0;

    /// <summary>Novidades: fixadas primeiro, depois as mais novas.</summary>
    public async Task<List<Novidade>> ObterNovidades(CancellationToken ct) =>
        [.. (await http.GetFromJsonAsync<List<Novidade>>(enderecos.Novidades, Json, ct) ?? [])
            .OrderByDescending(n => n.Fixado).ThenByDescending(n => n.Data)];

    public async Task<List<ServidorJogo>> ObterServidores(CancellationToken ct) =>
        await http.GetFromJsonAsync<List<ServidorJogo>>(enderecos.Servidores, Json, ct) ?? [];

    public Task<ResultadoEntrada> Entrar(string email, string senha, string? servidorId, int protocolo,
        CancellationToken ct, bool lembrar, string maquina) =>
        PedirEntrada(enderecos.Entrar, new { email, senha, servidor = servidorId, protocolo, lembrar, maquina }, false, ct);

    public Task<ResultadoEntrada> EntrarComSessao(SessaoSalva sessao, string? servidorId, int protocolo,
        string maquina, CancellationToken ct) =>
        PedirEntrada(enderecos.EntrarSessao, new { token = sessao.Token, servidor = servidorId, protocolo, maquina }, true, ct);

    public Task<ResultadoConta> CriarConta(string email, string senha, bool termos, bool idade, CancellationToken ct) =>
        PedirConta(enderecos.Contas, new { email, senha, termos, idade }, ct);

    public Task<ResultadoConta> ReenviarVerificacao(string email, string senha, int protocolo, CancellationToken ct) =>
        PedirConta(enderecos.Reenviar, new { email, senha, protocolo }, ct);

    /// <summary>Encerra a sessão no servidor; falha vira aviso no log (por Postar).</summary>
    public async Task Sair(string token, CancellationToken ct) => await Postar(enderecos.Sair, new { token }, ct);

    private async Task<ResultadoEntrada> PedirEntrada(Uri uri, object dados, bool comSessao, CancellationToken ct) =>
        await Postar(uri, dados, ct) switch
        {
            null => new() { Erro = SemConexao },
            (HttpStatusCode.OK, var c) when c.Ticket is { Length: > 0 } =>
                new() { Sucesso = true, Ticket = c.Ticket, Servidor = c.Servidor ?? "", Porta = c.Porta, Sessao = c.Sessao },
            (HttpStatusCode.UpgradeRequired, _) => new() { Atualizar = true, Erro = "O servidor pede uma versão mais nova do jogo." },
            (HttpStatusCode.Unauthorized, var c) => new()
            {
                SessaoInvalida = comSessao,
                Erro = c.Erro ?? (comSessao ? "Sua sessão expirou. Entre com o e-mail e a senha." : "E-mail ou senha incorretos."),
            },
            (HttpStatusCode.Forbidden, var c) => new() { Verificar = c.Verificar, Erro = c.Erro ?? "Confirme seu e-mail antes de jogar." },
            // Caller shows its own "unexpected answer" text when Erro is null.
            (_, var c) => new() { Erro = c.Erro },
        };

    private async Task<ResultadoConta> PedirConta(Uri uri, object dados, CancellationToken ct) =>
        await Postar(uri, dados, ct) switch
        {
            null => new(false, SemConexao),
            ({ } codigo, var c) when (int)codigo is >= 200 and < 300 => new(true, c.Mensagem ?? "Pronto! Confira seu e-mail."),
            (_, var c) => new(false, c.Erro ?? "O servidor recusou o pedido. Tente de novo mais tarde."),
        };

    /// <summary>POST com JSON. Status de erro vai para o log; falha de rede ou tempo esgotado vira null,
    /// com aviso no log; cancelar ct propaga.</summary>
    private async Task<(HttpStatusCode Codigo, Corpo Corpo)?> Postar(Uri uri, object dados, CancellationToken ct)
    {
        try
        {
            using var resposta = await http.PostAsJsonAsync(uri, dados, Json, ct);
            var texto = await resposta.Content.ReadAsStringAsync(ct);
            Corpo? corpo = null;
            // An error page that is not JSON still counts by its status; a broken success body does not.
            if (texto.Length > 0)
                try { corpo = JsonSerializer.Deserialize<Corpo>(texto, Json); }
                catch (JsonException) when (!resposta.IsSuccessStatusCode) { }
            if (!resposta.IsSuccessStatusCode) log.Aviso($"{uri.AbsolutePath}: o servidor respondeu {(int)resposta.StatusCode}.");
            return (resposta.StatusCode, corpo ?? new Corpo());
        }
        catch (Exception erro) when ((erro is HttpRequestException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            log.Aviso($"{uri.AbsolutePath}: sem resposta do servidor: " + Registro.Descrever(erro));
            return null;
        }
    }
}
