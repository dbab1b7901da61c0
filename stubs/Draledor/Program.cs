// Stand-in for the game Draledor, NOT the real game: it prints what the launcher started it with,
// shows the ticket to the game server (tolerating failure) and runs until closed.
using System.Net.Sockets;

string? Valor(string nome) => Array.IndexOf(args, nome) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var (ticket, servidor, porta) = (Valor("--ticket"), Valor("--servidor"), Valor("--porta"));
Console.WriteLine($"Draledor (substituto) - ticket: {ticket}, servidor: {servidor}, porta: {porta}, -dx11: {(args.Contains("-dx11") ? "sim" : "não")}");
if (ticket is not null && servidor is not null && int.TryParse(porta, out var p))
    try
    {
        using var cliente = new TcpClient();
        await cliente.ConnectAsync(servidor, p, new CancellationTokenSource(3000).Token);
        var fluxo = cliente.GetStream();
        fluxo.ReadTimeout = 3000;
        await fluxo.WriteAsync(System.Text.Encoding.ASCII.GetBytes(ticket + "\n"));
        Console.WriteLine($"Servidor do jogo: {new StreamReader(fluxo).ReadLine()}");
    }
    catch (Exception e) { Console.WriteLine($"Servidor do jogo não respondeu: {e.Message}"); }
Console.WriteLine("Rodando. Feche a janela ou tecle Ctrl+C para sair.");
Thread.Sleep(Timeout.Infinite);
