/*
 * Tests MonitorServidores and ItemServidor against local TCP ports. One listening port serves two
 * servers, one of which reports protocol 2 while 3 is expected. A third server points at a port
 * that was bound and then released, so nothing listens there. The readings from the first
 * Atualizado event are caught through a TaskCompletionSource. They are then fed to ItemServidor to
 * check Estado, PodeJogar and the order of change notifications.
 */
using System.Net;
using System.Net.Sockets;
using DranoDex.Nucleo;

namespace DranoDex.Testes;

public class MonitorServidoresTestes
{
    [Fact]
    public async Task LeOnlineComLatenciaProtocoloDiferenteEPortaFechada()
    {
        using var p = new PastaTemporaria();
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        // Binding port 0 and stopping at once gives a port number that no listener holds.
        var fechado = new TcpListener(IPAddress.Loopback, 0);
        fechado.Start();
        var portaFechada = ((IPEndPoint)fechado.LocalEndpoint).Port;
        fechado.Stop();
        try
        {
            var porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ServidorJogo[] servidores =
            [
                new("ok", "Ok", "127.0.0.1", porta, 3),
                new("velho", "Velho", "127.0.0.1", porta, 2),
                new("fora", "Fora", "127.0.0.1", portaFechada, 3),
            ];
            var itens = servidores.Select(s => new ItemServidor(s)).ToList();
            var leituras = new TaskCompletionSource<IReadOnlyList<LeituraServidor>>();
            using var monitor = new MonitorServidores(p.Log) { ProtocoloEsperado = 3 };
            // TrySetResult keeps only the first update if the event fires again.
            monitor.Atualizado += l => leituras.TrySetResult(l);
            monitor.Iniciar(servidores);
            // The five-second limit turns a missing event into a failure rather than a hang.
            var lidas = await leituras.Task.WaitAsync(TimeSpan.FromSeconds(5));
            monitor.Dispose();

            Assert.Equal(servidores, lidas.Select(l => l.Servidor));
            Assert.True(lidas[0].Online && lidas[0].ProtocoloCompativel && lidas[0].LatenciaMs >= 0);
            Assert.True(lidas[1].Online && !lidas[1].ProtocoloCompativel);
            Assert.True(lidas[2] is { Online: false, LatenciaMs: null });

            var mudou = new List<string?>();
            foreach (var item in itens) item.PropertyChanged += (_, e) => mudou.Add(e.PropertyName);
            for (var i = 0; i < 3; i++) itens[i].Atualizar(lidas[i]);
            Assert.Equal([true, false, false], itens.Select(i => i.PodeJogar));
            Assert.StartsWith("Online · ", itens[0].Estado);
            Assert.Equal("Versão diferente", itens[1].Estado);
            Assert.Equal("Offline", itens[2].Estado);
            // The order is fixed: Estado alone for the first item, then Estado followed by
            // PodeJogar for each of the other two.
            Assert.Equal(["Estado", "Estado", "PodeJogar", "Estado", "PodeJogar"], mudou);
        }
        finally { ouvinte.Stop(); }
    }
}
