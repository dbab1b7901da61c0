/*
 * Shared test helpers: a fake HTTP handler that answers through a supplied function and records
 * every request, and a temporary folder from which the tests build launcher paths, a log and
 * server addresses. Each PastaTemporaria gets a fresh directory of its own, which is deleted when
 * the folder is disposed.
 */
using System.Net;
using DranoDex.Nucleo;

namespace DranoDex.Testes;

/// <summary>HttpMessageHandler falso: responde pelo que a função diz e guarda os pedidos.</summary>
public sealed class ManipuladorFalso(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in the order they arrive, so tests can count calls such as retries.
    /// </summary>
    public List<HttpRequestMessage> Pedidos { get; } = [];

    public static HttpClient Cliente(Func<HttpRequestMessage, HttpResponseMessage> responder) => new(new ManipuladorFalso(responder));

    public static HttpResponseMessage Json(HttpStatusCode codigo, string json) =>
        new(codigo) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
    {
        Pedidos.Add(pedido);
        return Task.FromResult(responder(pedido));
    }
}

/// <summary>Pasta temporária com os caminhos do launcher dentro; apagada no fim do teste.</summary>
public sealed class PastaTemporaria : IDisposable
{
    public string Raiz { get; } = Directory.CreateTempSubdirectory("dranodex-").FullName;
    public CaminhosLauncher Caminhos => new(Raiz);
    public Registro Log => new(Caminhos.Log);
    public string Em(params string[] partes) => Path.Combine([Raiz, .. partes]);
    public static EnderecosServidor Enderecos => EnderecosServidor.De(new ConfiguracaoLauncher { UrlServidor = "http://127.0.0.1:5080/" }, new Registro(Path.Combine(Path.GetTempPath(), "dranodex-teste.log")));

    public void Dispose()
    {
        // Deletion errors are swallowed so that a file still held open does not fail the test
        // during cleanup.
        try { Directory.Delete(Raiz, true); } catch (IOException) { }
    }
}
