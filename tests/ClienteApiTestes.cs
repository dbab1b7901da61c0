/*
 * Tests ClienteApi against canned HTTP answers: sign-in with a password or a saved session,
 * sign-out, manifest download with conditional requests and validation, account creation and the
 * news list. The handlers capture the request path and JSON body, so the tests assert the exact
 * wire format, including field names and order. They also check how responses and failures are
 * mapped onto result objects.
 */
using System.Net;
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class ClienteApiTestes
{
    /// <summary>
    /// A well-formed 64-digit hex string, so ManifestoOk passes validation.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string ManifestoOk = $$"""{"versao":"1.2","executavel":"a.exe","protocolo":3,"arquivos":[{"caminho":"a.exe","tamanho":1,"sha256":"{{Hash}}"}]}""";

    private static ClienteApi Api(Func<HttpRequestMessage, HttpResponseMessage> responder) =>
        new(ManipuladorFalso.Cliente(responder), PastaTemporaria.Enderecos, new Registro(Path.Combine(Path.GetTempPath(), "dranodex-teste.log")));

    [Fact]
    public async Task EntrarEnviaOsCamposELeTicketESessao()
    {
        string? corpo = null, caminho = null;
        var api = Api(p =>
        {
            (corpo, caminho) = (p.Content!.ReadAsStringAsync().Result, p.RequestUri!.AbsolutePath);
            return ManipuladorFalso.Json(HttpStatusCode.OK,
                """{"ticket":"t1","servidor":"10.0.0.1","porta":7777,"sessao":{"email":"a@b.c","token":"s1","expira":"2030-01-01T00:00:00+00:00"}}""");
        });
        var r = await api.Entrar("a@b.c", "segredo", "br1", 5, default, true, "PC");

        Assert.Equal("/api/entrar", caminho);
        // The body must match exactly, including property order and camelCase names.
        Assert.Equal("""{"email":"a@b.c","senha":"segredo","servidor":"br1","protocolo":5,"lembrar":true,"maquina":"PC"}""", corpo);
        Assert.True(r.Sucesso);
        Assert.Equal(("t1", "10.0.0.1", 7777), (r.Ticket, r.Servidor, r.Porta));
        Assert.Equal(new SessaoSalva("a@b.c", "s1", new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)), r.Sessao);
    }

    [Fact]
    public async Task SessaoLembradaEntraComOTokenERenovadaESairEnviaOToken()
    {
        var pedidos = new List<string>();
        var api = Api(p =>
        {
            pedidos.Add(p.RequestUri!.AbsolutePath + " " + p.Content!.ReadAsStringAsync().Result);
            return ManipuladorFalso.Json(HttpStatusCode.OK,
                """{"ticket":"t2","servidor":"10.0.0.1","porta":7777,"sessao":{"email":"a@b.c","token":"s2","expira":"2031-01-01T00:00:00+00:00"}}""");
        });
        // The saved token s1 is sent with the sign-in, and the renewed token s2 from the answer is
        // the one later sent to Sair.
        var r = await api.EntrarComSessao(new SessaoSalva("a@b.c", "s1", DateTimeOffset.MaxValue), "br1", 5, "PC", default);
        await api.Sair("s2", default);

        Assert.Equal(["""/api/entrar/sessao {"token":"s1","servidor":"br1","protocolo":5,"maquina":"PC"}""", """/api/sair {"token":"s2"}"""], pedidos);
        Assert.Equal(("t2", new SessaoSalva("a@b.c", "s2", new DateTimeOffset(2031, 1, 1, 0, 0, 0, TimeSpan.Zero))), (r.Ticket, r.Sessao));
    }

    /// <summary>
    /// Each row maps a failure to its flags: a 403 with verificar sets V, a 426 sets A, and a 401
    /// on a session sign-in sets S. A network error or a timeout still yields a non-empty error
    /// text instead of an exception.
    /// </summary>
    [Theory]
    [InlineData(false, 401, """{"erro":"Senha errada."}""", "Senha errada.", "")]
    [InlineData(false, 403, """{"erro":"Verifique.","verificar":true}""", "Verifique.", "V")]
    [InlineData(false, 426, "", null, "A")]
    [InlineData(false, 0, "", null, "")]   // falha de rede
    [InlineData(false, -1, "", null, "")]  // tempo esgotado (TaskCanceledException sem ct cancelado)
    [InlineData(true, 401, "{}", null, "S")]
    public async Task EntradaRecusadaDizOMotivo(bool comSessao, int codigo, string json, string? erro, string marcas)
    {
        var api = Api(p => codigo switch
        {
            0 => throw new HttpRequestException("sem rede"),
            -1 => throw new TaskCanceledException(),
            _ => ManipuladorFalso.Json((HttpStatusCode)codigo, json),
        });
        var r = comSessao
            ? await api.EntrarComSessao(new SessaoSalva("a@b.c", "s1", DateTimeOffset.MaxValue), null, 5, "PC", default)
            : await api.Entrar("a@b.c", "x", null, 5, default, false, "PC");

        Assert.False(r.Sucesso);
        Assert.False(string.IsNullOrEmpty(r.Erro));
        if (erro != null) Assert.Equal(erro, r.Erro);
        Assert.Equal(marcas, (r.Verificar ? "V" : "") + (r.Atualizar ? "A" : "") + (r.SessaoInvalida ? "S" : ""));
        // A timeout is reported as a failed result only when the caller's token is not cancelled;
        // with a token that is already cancelled, the cancellation propagates.
        if (codigo == -1)
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.Entrar("a", "b", null, 5, new CancellationToken(true), false, "PC"));
    }

    [Fact]
    public async Task ManifestoQueNaoMudouVemSemLista()
    {
        var api = Api(p =>
        {
            // The fake server answers 304 only for the exact quoted ETag it issued.
            if (p.Headers.IfNoneMatch.ToString() == "\"v1\"") return new HttpResponseMessage(HttpStatusCode.NotModified);
            var r = ManipuladorFalso.Json(HttpStatusCode.OK, ManifestoOk);
            r.Headers.ETag = new("\"v1\"");
            return r;
        });

        // The first call sends neither an ETag nor a hash and gets the full manifest, its ETag and
        // a 64-character hash.
        var primeiro = await api.ObterManifestoSeMudou(null, null, default);
        Assert.Equal((false, "\"v1\"", 3), (primeiro.NaoMudou, primeiro.ETag, ClienteApi.ProtocoloDe(primeiro.Manifesto)));
        Assert.Equal(64, primeiro.Hash!.Length);

        var porEtag = await api.ObterManifestoSeMudou("\"v1\"", null, default);
        Assert.Equal(new RespostaManifesto("\"v1\"", null, true, null), porEtag);

        // Even without an ETag, a known hash that matches the new response is reported as
        // unchanged, and no manifest is returned.
        var porHash = await api.ObterManifestoSeMudou(null, primeiro.Hash, default);
        Assert.Equal(new RespostaManifesto("\"v1\"", primeiro.Hash, true, null), porHash);
    }

    [Fact]
    public async Task ManifestoInvalidoListaTodosOsProblemas()
    {
        var api = Api(_ => ManipuladorFalso.Json(HttpStatusCode.OK,
            """{"versao":"","executavel":"a.exe","arquivos":[{"caminho":"../fora","tamanho":1,"sha256":"x"},{"caminho":"b","tamanho":-1,"sha256":"x"}]}"""));
        // Validation collects every problem instead of stopping at the first, in manifest order,
        // and ends with the executable that is missing from the file list.
        var erro = await Assert.ThrowsAsync<ManifestoInvalidoException>(() => api.ObterManifesto(default));
        Assert.Equal(["Versão vazia.", "Caminho inseguro: ../fora", "Tamanho negativo: b", "SHA-256 inválido: b", "Executável fora da lista: a.exe"],
            erro.Problemas);
    }

    [Fact]
    public async Task ContaCriadaOuRecusadaTrazAMensagemESairSemRedeNaoLanca()
    {
        var api = Api(p => p.RequestUri!.AbsolutePath switch
        {
            "/api/contas" => ManipuladorFalso.Json(HttpStatusCode.Created, """{"mensagem":"Confira seu e-mail."}"""),
            "/api/contas/reenviar" => ManipuladorFalso.Json(HttpStatusCode.Unauthorized, """{"erro":"Senha errada."}"""),
            _ => throw new HttpRequestException("sem rede"),
        });
        // A 201 answer counts as success and returns its mensagem, while an error answer returns
        // its erro text; Sair must complete without throwing when the network fails.
        Assert.Equal(new ResultadoConta(true, "Confira seu e-mail."), await api.CriarConta("a@b.c", "0123456789", true, true, default));
        Assert.Equal(new ResultadoConta(false, "Senha errada."), await api.ReenviarVerificacao("a@b.c", "x", 1, default));
        await api.Sair("s1", default);
    }

    [Fact]
    public async Task NovidadesFixadasPrimeiroDepoisAsMaisNovas()
    {
        var api = Api(_ => ManipuladorFalso.Json(HttpStatusCode.OK, """
            [{"titulo":"velha","data":"2024-01-01T00:00:00Z"},{"titulo":"nova","data":"2025-01-01T00:00:00Z"},
             {"titulo":"fixada","fixado":true,"data":"2023-01-01T00:00:00Z"}]
            """));
        // Pinned items come first whatever their date, and the rest follow newest first.
        Assert.Equal(["fixada", "nova", "velha"], (await api.ObterNovidades(default)).Select(n => n.Titulo));
    }
}
