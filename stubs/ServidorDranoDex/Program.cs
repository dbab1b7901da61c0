// Stand-in for the launcher's backend (sign-in service and game server), NOT the real one: it answers
// the launcher's API on 127.0.0.1 from what it is sent, a folder of game files and dados.json.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var opcoes = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i].StartsWith("--")) opcoes[args[i][2..]] = args[++i];
string Opcao(string nome, string padrao) => opcoes.GetValueOrDefault(nome, padrao);
if (!opcoes.TryGetValue("jogo", out var jogo))
{
    Console.Error.WriteLine("Uso: ServidorDranoDex --jogo <pasta> [--porta 5080] [--versao 1.0.0] [--executavel Draledor.exe]"
        + " [--protocolo 1] [--dados dados.json] [--launcher <exe>]");
    return 1;
}
var pastaJogo = Path.GetFullPath(jogo);
var porta = int.Parse(Opcao("porta", "5080"));
var versao = Opcao("versao", "1.0.0");
var executavel = Opcao("executavel", "Draledor.exe");
var protocolo = int.Parse(Opcao("protocolo", "1"));
var launcher = opcoes.TryGetValue("launcher", out var l) ? Path.GetFullPath(l) : null;
var json = new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
var dados = JsonSerializer.Deserialize<Dados>(File.ReadAllText(Opcao("dados", Path.Combine(AppContext.BaseDirectory, "dados.json"))), json)!;
if (!File.Exists(Path.Combine(pastaJogo, executavel))) Console.WriteLine($"Aviso: {executavel} não está em {pastaJogo}.");

var contas = new ConcurrentDictionary<string, Conta>(StringComparer.OrdinalIgnoreCase);
var tickets = new ConcurrentDictionary<string, DateTimeOffset>();
var sessoes = new ConcurrentDictionary<string, Sessao>();

foreach (var servidor in dados.Servidores)
{
    var ouvinte = new TcpListener(IPAddress.Loopback, servidor.Porta);
    ouvinte.Start();
    _ = Task.Run(async () => { while (true) _ = Atender(await ouvinte.AcceptTcpClientAsync(), servidor.Porta); });
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, porta));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapGet("api/manifesto", (HttpContext ctx) =>
{
    var arquivos = Directory.EnumerateFiles(pastaJogo, "*", SearchOption.AllDirectories)
        .Select(f => new Arquivo(Path.GetRelativePath(pastaJogo, f).Replace('\\', '/'), new FileInfo(f).Length, Sha256(f)))
        .OrderBy(a => a.Caminho, StringComparer.Ordinal).ToList();
    var corpo = JsonSerializer.SerializeToUtf8Bytes(new Manifesto(versao, executavel, protocolo, arquivos), JsonSerializerOptions.Web);
    var etag = $"\"{Convert.ToHexStringLower(SHA256.HashData(corpo))}\"";
    ctx.Response.Headers.ETag = etag;
    return ctx.Request.Headers.IfNoneMatch == etag ? Results.StatusCode(304) : Results.Bytes(corpo, "application/json");
});
app.MapGet("api/arquivos/{v}/{**caminho}", (string v, string caminho) =>
{
    var arquivo = Path.GetFullPath(Path.Combine(pastaJogo, caminho));
    return v == versao && arquivo.StartsWith(pastaJogo + Path.DirectorySeparatorChar) && File.Exists(arquivo)
        ? Results.File(arquivo, "application/octet-stream") : Results.NotFound();
});
app.MapGet("api/novidades", () => dados.Novidades);
app.MapGet("api/servidores", () => dados.Servidores);

app.MapPost("api/contas", (Pedido p) =>
{
    var email = p.Email?.Trim() ?? "";
    if (!System.Net.Mail.MailAddress.TryCreate(email, out var m) || m.Address != email || !m.Host.Contains('.')) return Erro(400, "E-mail inválido.");
    if (p.Senha is not { Length: >= 10 }) return Erro(400, "A senha precisa ter pelo menos 10 caracteres.");
    if (!p.Termos) return Erro(400, "É preciso aceitar os termos de uso e a política de privacidade.");
    if (!p.Idade) return Erro(400, "É preciso confirmar a idade mínima.");
    var conta = Conta.Nova(email, p.Senha);
    if (!contas.TryAdd(email, conta)) return Erro(409, "Este e-mail já tem uma conta.");
    MostrarLink(conta);
    return Results.Json(new { mensagem = $"Conta criada. Enviamos um link de verificação para {email}." }, statusCode: 201);
});
app.MapPost("api/contas/reenviar", (Pedido p) =>
{
    if (!contas.TryGetValue(p.Email?.Trim() ?? "", out var c) || !c.Confere(p.Senha)) return Erro(401, "E-mail ou senha incorretos.");
    if (c.Verificada) return Erro(400, "Este e-mail já foi verificado.");
    MostrarLink(c);
    return Results.Ok(new { mensagem = $"Enviamos de novo o link de verificação para {c.Email}." });
});
app.MapGet("verificar/{codigo}", (string codigo) =>
{
    if (contas.Values.FirstOrDefault(c => c.Codigo == codigo) is not { } c) return Results.Text("Link inválido.", statusCode: 404);
    c.Verificada = true;
    return Results.Text($"E-mail {c.Email} verificado. Volte ao launcher e entre.");
});

app.MapPost("api/entrar", (Pedido p) =>
{
    if (p.Protocolo < protocolo) return Erro(426, "Atualize o jogo para entrar.");
    if (!contas.TryGetValue(p.Email?.Trim() ?? "", out var c) || !c.Confere(p.Senha)) return Erro(401, "E-mail ou senha incorretos.");
    if (!c.Verificada) return Results.Json(new { erro = "Confirme seu e-mail antes de entrar.", verificar = true }, statusCode: 403);
    return Entrada(p.Servidor, p.Lembrar ? NovaSessao(c.Email, null) : null);
});
app.MapPost("api/entrar/sessao", (Pedido p) =>
{
    if (p.Protocolo < protocolo) return Erro(426, "Atualize o jogo para entrar.");
    if (p.Token is null || !sessoes.TryGetValue(p.Token, out var s) || s.Expira < DateTimeOffset.UtcNow)
        return Erro(401, "Sua sessão terminou. Entre de novo.");
    return Entrada(p.Servidor, NovaSessao(s.Email, s.Token));
});
app.MapPost("api/sair", (Pedido p) =>
{
    if (p.Token is not null) sessoes.TryRemove(p.Token, out _);
    return Results.NoContent();
});

app.MapGet("api/launcher", () => launcher is null || !File.Exists(launcher) ? Results.NotFound() : Results.Ok(new
{
    versao = FileVersionInfo.GetVersionInfo(launcher).FileVersion ?? "0",
    sha256 = Sha256(launcher),
    tamanho = new FileInfo(launcher).Length,
}));
app.MapGet("api/launcher/arquivo", () => launcher is null || !File.Exists(launcher)
    ? Results.NotFound() : Results.File(launcher, "application/octet-stream"));

app.Run();
return 0;

static IResult Erro(int codigo, string texto) => Results.Json(new { erro = texto }, statusCode: codigo);

static string Sha256(string arquivo)
{
    using var s = File.OpenRead(arquivo);
    return Convert.ToHexStringLower(SHA256.HashData(s));
}

void MostrarLink(Conta c) => Console.WriteLine($"Verificação de {c.Email}: http://127.0.0.1:{porta}/verificar/{c.Codigo}");

Sessao NovaSessao(string email, string? token)
{
    var s = new Sessao(email, token ?? RandomNumberGenerator.GetHexString(48, true), DateTimeOffset.UtcNow.AddDays(30));
    return sessoes[s.Token] = s;
}

IResult Entrada(string? servidorId, Sessao? sessao)
{
    var s = dados.Servidores.FirstOrDefault(x => x.Id == servidorId) ?? dados.Servidores[0];
    var ticket = RandomNumberGenerator.GetHexString(32, true);
    tickets[ticket] = DateTimeOffset.UtcNow.AddMinutes(5);
    return Results.Ok(new { ticket, servidor = s.Endereco, porta = s.Porta, sessao });
}

// The game server: one line with a ticket within a short time, then OK or RECUSADO.
// The launcher's server monitor only connects and closes, so failures here are expected.
async Task Atender(TcpClient cliente, int portaJogo)
{
    using (cliente)
        try
        {
            var fluxo = cliente.GetStream();
            var leitura = new StreamReader(fluxo).ReadLineAsync();
            var linha = await Task.WhenAny(leitura, Task.Delay(2000)) == leitura ? (await leitura)?.Trim() : null;
            var ok = linha is not null && tickets.TryRemove(linha, out var expira) && expira > DateTimeOffset.UtcNow;
            if (linha is not null) Console.WriteLine($"Porta {portaJogo}: ticket {(ok ? "aceito" : "recusado")}.");
            await fluxo.WriteAsync(Encoding.ASCII.GetBytes(ok ? "OK\n" : "RECUSADO\n"));
        }
        catch (IOException) { }
        catch (SocketException) { }
}
