using Microsoft.Win32;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DranoDex.Nucleo;
using Path = System.IO.Path;

namespace DranoDex;

/// <summary>
/// Janela de instalação do jogo. Junta o que o jogador escolhe e, ao avançar, faz a
/// instalação.
/// </summary>
public partial class JanelaInstalacao : Window
{
    private readonly Registro _log = App.Log;
    private readonly CaminhosLauncher _caminhos = App.Caminhos;
    private readonly EnderecosServidor _enderecos;
    private readonly HttpClient _http = App.CriarHttp(TimeSpan.FromSeconds(15));
    private readonly Instalador _instalador = IntegracaoWindows.NovoInstalador();

    private string _pasta;
    private bool _pastaOk = true;
    private long? _necessario;
    private Manifesto? _manifesto;

    /// <summary>Indica se a instalação foi concluída.</summary>
    public bool Concluida { get; private set; }

    public JanelaInstalacao(ConfiguracaoLauncher config)
    {
        InitializeComponent();
        _enderecos = EnderecosServidor.De(config, _log);

        string? problema = PastaJogo.Avaliar(config.PastaJogo, _caminhos);
        // Avaliar returns a problem text or null. Null means the saved folder passed and is kept;
        // any problem falls back to the default folder.
        _pasta = problema == null ? config.PastaJogo : _caminhos.PastaJogoPadrao;
        CampoPasta.Text = _pasta;

        TextoVersao.Text = Textos.Rodape(App.VersaoLauncher);

        ComboIdioma.ItemsSource = new List<ComboBoxItem>
        {
            new() { Content = "Português (Brasil)", Tag = "pt" },
            new() { Content = "Español (em breve)", Tag = "es" },
        };
        ComboIdioma.SelectedIndex = 0;

        TextoEspaco.Text = "Consultando o tamanho do jogo...";

        // The size query runs only after the window has loaded, so the window shows at once. Until
        // the query ends, _necessario stays null.
        Loaded += async (_, _) => await ConsultarTamanho();
        // This window owns the HttpClient and disposes of it on close, so no request can go
        // through it after that.
        Closed += (_, _) => _http.Dispose();
    }

    // ------------------------------------------------------------ tamanho

    /// <summary>
    /// Consulta a lista do jogo para saber quanto espaço é preciso. Se a consulta falhar,
    /// a janela continua funcionando e o aviso fica só no log.
    /// </summary>
    private async Task ConsultarTamanho()
    {
        try
        {
            Manifesto manifesto = await new ClienteApi(_http, _enderecos, _log)
                .ObterManifesto(CancellationToken.None);
            _manifesto = manifesto;
            // The bytes still needed depend on the chosen folder, so Alterar_Click recomputes this
            // when the folder changes.
            _necessario = Instalador.BytesQueFaltam(manifesto, _pasta);
        }
        catch (Exception ex)
        {
            // Sem a lista do jogo não dá para medir o tamanho: prosseguir do mesmo jeito.
            _log.Aviso("Tamanho do jogo indisponível na instalação: " + Registro.Descrever(ex));
            // Null means the size is unknown. CalcularEspaco and Validar get null, not zero.
            _necessario = null;
        }

        // This runs after both success and failure, so the space text replaces the "Consultando"
        // placeholder either way.
        AtualizarEstado();
    }

    /// <summary>
    /// Mostra o espaço previsto e a relação com o livre, e libera ou trava o botão de
    /// começar. Roda sempre que algo muda: pasta, marcação dos termos.
    /// </summary>
    private void AtualizarEstado()
    {
        Espaco espaco = _instalador.CalcularEspaco(_pasta, _necessario);
        TextoEspaco.Text = Textos.EspacoTexto(espaco.Necessario, espaco.Livre);
        TextoEspaco.Foreground = (Brush)FindResource(espaco.Cabe ? "TextoSec" : "Erro");

        // A lack of space takes precedence. A message is cleared only when the folder is also
        // valid, so a folder problem is never erased here.
        if (!espaco.Cabe)
        {
            MostrarMensagem("Não há espaço livre suficiente nesse disco. Escolha outra pasta.", true);
        }
        else if (_pastaOk)
        {
            // Tira qualquer aviso antigo de pasta ou de espaço quando o problema sumiu.
            Mensagem.Text = "";
        }

        // All three conditions are required. IsChecked is a nullable bool, and "== true" treats
        // the indeterminate state as unchecked.
        BotaoInstalar.IsEnabled = _pastaOk && espaco.Cabe && CaixaTermos.IsChecked == true;
    }

    // ------------------------------------------------------------ pasta

    private void Alterar_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new OpenFolderDialog
        {
            Title = "Escolha a pasta de instalação do jogo",
        };

        // Começa na pasta acima da escolhida, quando ela existe.
        string? discoOuPasta = Path.GetDirectoryName(_pasta);
        // GetDirectoryName returns null for a drive root. In that case the dialog opens at its own
        // default.
        if (discoOuPasta != null && Directory.Exists(discoOuPasta))
        {
            dialogo.InitialDirectory = discoOuPasta;
        }

        if (dialogo.ShowDialog(this) != true) return;

        string ajustada = PastaJogo.AjustarEscolha(dialogo.FolderName);
        string? problema = PastaJogo.Avaliar(ajustada, _caminhos);

        // On a problem, _pasta and the state stay as they were, so the previous valid folder is
        // kept.
        if (problema != null)
        {
            MostrarMensagem(problema, true);
            return;
        }

        _pasta = ajustada;
        _pastaOk = true;
        // If the manifest query failed, _necessario stays null rather than going stale for the old
        // folder.
        if (_manifesto != null)
            _necessario = Instalador.BytesQueFaltam(_manifesto, _pasta);
        CampoPasta.Text = ajustada;
        Mensagem.Text = "";
        AtualizarEstado();
    }

    private void Termos_Mudou(object sender, RoutedEventArgs e) => AtualizarEstado();

    /// <summary>
    /// Os links de termos e privacidade abrem no navegador, e não numa janelinha do
    /// launcher.
    /// </summary>
    private void Termos_Click(object sender, RoutedEventArgs e) =>
        IntegracaoWindows.AbrirLink(_enderecos.Termos.ToString());

    private void Privacidade_Click(object sender, RoutedEventArgs e) =>
        IntegracaoWindows.AbrirLink(_enderecos.Privacidade.ToString());

    // ------------------------------------------------------------ instalar

    private void Instalar_Click(object sender, RoutedEventArgs e)
    {
        var escolhas = new EscolhasInstalacao
        {
            PastaJogo = _pasta,
            Idioma = (ComboIdioma.SelectedItem as ComboBoxItem)?.Tag as string ?? "pt",
            AtalhoAreaDeTrabalho = CaixaDesktop.IsChecked == true,
            AtalhoMenuIniciar = CaixaMenu.IsChecked == true,
            IniciarComWindows = CaixaWindows.IsChecked == true,
            AceitouTermos = CaixaTermos.IsChecked == true,
        };

        // This validates again even though the button is gated, since Validar checks the full set
        // of choices and the needed size.
        string? problema = _instalador.Validar(escolhas, _necessario);
        if (problema != null)
        {
            MostrarMensagem(problema, true);
            return;
        }

        // The button is disabled so a second click cannot start another install while this one
        // runs.
        BotaoInstalar.IsEnabled = false;
        MostrarMensagem("Instalando...", false);

        string executavel;
        try
        {
            (int largura, int altura) = MonitorWindows.Nativa();
            executavel = _instalador.Instalar(
                escolhas,
                App.ExeAtual,
                App.EhPublicado,
                new ArquivoConfigJogo(_caminhos.ConfigJogo, largura, altura),
                _necessario);
        }
        catch (Exception ex)
        {
            _log.Erro("Instalação falhou", ex);
            // Mensagem do que aconteceu — nunca um erro cru de sistema.
            MostrarMensagem(
                ex is InvalidOperationException
                    ? ex.Message
                    : "Não foi possível concluir a instalação. Os detalhes foram gravados no log.",
                true);
            // The button is re-enabled so the player can retry after a failure.
            BotaoInstalar.IsEnabled = true;
            return;
        }

        // This is set before any relaunch, so Concluida is true even when the method returns early
        // without closing.
        Concluida = true;
        // Se o launcher instalado fica em outro lugar, abre a cópia de lá.
        if (!string.Equals(Path.GetFullPath(executavel),
                           Path.GetFullPath(App.ExeAtual),
                           StringComparison.OrdinalIgnoreCase) &&
            App.ReabrirEm(executavel, new[] { "--instalado" }, false))
        {
            // The window is not closed on this path.
            return;
        }

        App.AbrirPrincipal();
        Close();
    }

    // ------------------------------------------------------------ Auxiliar

    private void MostrarMensagem(string texto, bool erro)
    {
        Mensagem.Text = texto;
        Mensagem.Foreground = (Brush)FindResource(erro ? "Erro" : "Sucesso");
    }

    private void Minimizar_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
