using System.Diagnostics;
using System.Net.Sockets;

namespace DranoDex.Nucleo;

/// <summary>Uma leitura de um servidor: no ar, latência da conexão e se o protocolo é o esperado.</summary>
public sealed record LeituraServidor(ServidorJogo Servidor, bool Online, int? LatenciaMs, bool ProtocoloCompativel);

/// <summary>Lê os servidores (conexão TCP) todos juntos, logo e depois a cada 10 s, numa tarefa de fundo.</summary>
public sealed class MonitorServidores(Registro log) : IDisposable
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(3);
    private readonly CancellationTokenSource _parar = new();

    /// <summary>Protocolo do manifesto em uso; 0 enquanto não se sabe (aí todo servidor é compatível).</summary>
    public int ProtocoloEsperado { get; set; }

    /// <summary>Todas as leituras de uma rodada; vem de uma thread de fundo.</summary>
    public event Action<IReadOnlyList<LeituraServidor>>? Atualizado;

    public void Iniciar(IEnumerable<ServidorJogo> servidores)
    {
        var lista = servidores.ToList();
        _ = Task.Run(() => Vigiar(lista, _parar.Token));
    }

    private async Task Vigiar(List<ServidorJogo> lista, CancellationToken ct)
    {
        var online = new Dictionary<string, bool>();
        try
        {
            while (true)
            {
                var leituras = await Task.WhenAll(lista.Select(s => Ler(s, ct)));
                ct.ThrowIfCancellationRequested();
                foreach (var l in leituras)
                {
                    // Only changes go to the log, not every round.
                    if (online.TryGetValue(l.Servidor.Id, out var antes) && antes == l.Online) continue;
                    online[l.Servidor.Id] = l.Online;
                    log.Info($"Servidor {l.Servidor.Nome} ({l.Servidor.Endereco}:{l.Servidor.Porta}): {(l.Online ? "online" : "offline")}.");
                }
                Atualizado?.Invoke(leituras);
                await Task.Delay(Intervalo, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception erro) { log.Erro("Monitor de servidores parou", erro); }
    }

    private async Task<LeituraServidor> Ler(ServidorJogo s, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(Limite);
        var relogio = Stopwatch.StartNew();
        var esperado = ProtocoloEsperado;
        var compativel = esperado == 0 || esperado == s.Protocolo;
        try
        {
            await tcp.ConnectAsync(s.Endereco, s.Porta, limite.Token);
            return new(s, true, (int)relogio.ElapsedMilliseconds, compativel);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new(s, false, null, compativel);
        }
    }

    /// <summary>Para a vigília; chamar de novo não faz nada.</summary>
    public void Dispose() => _parar.Cancel();
}
