/*
 * Starts the launcher. OnStartup builds the paths and the log, loads the settings and chooses
 * between the install window and the main window. The static members it sets are read by the other
 * windows, and Caminhos and Log stay null until OnStartup has run. ReabrirEm starts another
 * executable and shuts this process down only when that start succeeds. CarregarTodasAsBibliotecas
 * walks the graph of referenced assemblies so that they are loaded before the executable file is
 * replaced.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using DranoDex.Nucleo;

namespace DranoDex;

/// <summary>
/// A partida: instalação na primeira vez, janela principal nas outras. Guarda o que as
/// janelas compartilham.
/// </summary>
public partial class App : Application
{
    private static string[] _argumentos = [];

    public static CaminhosLauncher Caminhos { get; private set; } = null!;
    public static Registro Log { get; private set; } = null!;
    public static string VersaoLauncher { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public static string ExeAtual { get; } = Environment.ProcessPath ?? "";
    /// <summary>Arquivo único publicado; rodando de uma pasta de build, o assembly tem Location.</summary>
    public static bool EhPublicado { get; } = string.IsNullOrEmpty(typeof(App).Assembly.Location);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _argumentos = e.Args;
        Caminhos = new CaminhosLauncher(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        Log = new Registro(Caminhos.Log);
        Log.Info($"DranoDex {VersaoLauncher} iniciado {string.Join(' ', e.Args)}");

        var config = ConfiguracaoLauncher.Carregar(Caminhos, Log);
        // The --instalado argument opens the main window even when the game folder has no mark
        // yet. It is matched by Tem, which ignores case.
        if (PastaJogo.TemMarca(config.PastaJogo) || Tem("--instalado")) AbrirPrincipal();
        else new JanelaInstalacao(config).Show();
    }

    public static HttpClient CriarHttp(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DranoDex/{VersaoLauncher}");
        return http;
    }

    /// <summary>
    /// Matches whole arguments only: "--Instalado" counts, "--instalado=1" does not.
    /// </summary>
    public static bool Tem(string argumento) => _argumentos.Contains(argumento, StringComparer.OrdinalIgnoreCase);

    /// <summary>Abre exe com os argumentos e fecha este; se não abrir, fica e devolve false.</summary>
    public static bool ReabrirEm(string exe, IEnumerable<string> argumentos, bool depoisDeAtualizar)
    {
        try
        {
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // ArgumentList hands each argument over separately, so arguments that contain spaces
            // need no manual quoting.
            foreach (var argumento in argumentos) info.ArgumentList.Add(argumento);
            Process.Start(info)?.Dispose();
        }
        catch (Exception erro)
        {
            Log.Erro(depoisDeAtualizar
                ? "Launcher atualizado, mas a versão nova não abriu; a atual continua aberta"
                : $"Não foi possível abrir {exe}", erro);
            return false;
        }
        Log.Info(depoisDeAtualizar ? "Reabrindo na versão nova do launcher." : $"Abrindo {exe}.");
        // Shutdown is reached only after a successful Start; when Start throws, the current
        // process keeps running and the caller gets false.
        Current.Shutdown();
        return true;
    }

    public static void AbrirPrincipal()
    {
        var janela = new MainWindow();
        Current.MainWindow = janela;
        janela.Show();
    }

    public static void TrazerParaFrente(Window janela)
    {
        janela.Show();
        if (janela.WindowState == WindowState.Minimized) janela.WindowState = WindowState.Normal;
        janela.Activate();
    }

    /// <summary>Carrega já todas as bibliotecas referenciadas, antes que a troca do exe as tire do lugar.</summary>
    public static void CarregarTodasAsBibliotecas()
    {
        var vistas = new HashSet<string>();
        var fila = new Queue<Assembly>([typeof(App).Assembly]);
        while (fila.TryDequeue(out var assembly))
        {
            foreach (var nome in assembly.GetReferencedAssemblies())
            {
                // Keying on the full name queues each assembly once, so references that point back
                // to each other still let the loop end.
                if (!vistas.Add(nome.FullName)) continue;
                // An assembly that fails to load is logged and skipped, and its own references are
                // then never visited.
                try { fila.Enqueue(Assembly.Load(nome)); }
                catch (Exception erro) { Log.Aviso($"Biblioteca {nome.Name} não carregou: " + Registro.Descrever(erro)); }
            }
        }
    }
}
