/*
 * Runs the launcher's main window: login and account creation, the server list, the news feed,
 * game settings, moving the game folder, uninstalling, and keeping both the game files and the
 * launcher itself up to date. The constructor loads the launcher configuration and builds the HTTP
 * clients and helpers. AoAbrir may replace the launcher at startup, then loads servers and news
 * and turns on background update checks. Update checks only record what changed (_manifestoNovo,
 * _launcherNovo), and AplicarPendencias acts on it, asking AgendaAtualizacoes whether to restart,
 * download or wait for the game to close. Every long operation goes through Executar, which allows
 * one at a time through _ocupado and a cancellation source linked to _fechando. Network threads
 * write progress into _progresso under a lock, and a 250 ms timer draws it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DranoDex.Nucleo;

namespace DranoDex;

public partial class MainWindow : Window
{
    private static readonly Regex FormatoEmail =
        new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$", RegexOptions.Compiled);

    /// <summary>
    /// Paths and log are shared with the App; field initializers run before the constructor body,
    /// so both are ready when _config is loaded.
    /// </summary>
    private readonly CaminhosLauncher _caminhos = App.Caminhos;
    private readonly Registro _log = App.Log;
    /// <summary>
    /// Loaded once in the constructor; the settings panel, server choice and folder change edit it,
    /// and SalvarConfigLauncher writes it back.
    /// </summary>
    private readonly ConfiguracaoLauncher _config;
    private readonly EnderecosServidor _enderecos;

    /// <summary>
    /// API calls use a 20 s timeout; file transfers use an infinite one so a long download is not
    /// cut off by the client, and only cancellation tokens stop them.
    /// </summary>
    private readonly HttpClient _httpApi;
    private readonly HttpClient _httpArquivos;
    private readonly ClienteApi _api;
    private readonly Atualizador _atualizador;
    private readonly MonitorServidores _monitor;

    /// <summary>
    /// Bound to ListaServidores. It is filled once by CarregarServidores and then updated in place
    /// from the monitor's readings on the UI thread.
    /// </summary>
    private readonly ObservableCollection<ItemServidor> _servidores = [];
    /// <summary>
    /// The manifest in use. A newly received one waits in _manifestoNovo until UsarManifesto swaps
    /// it in.
    /// </summary>
    private Manifesto? _manifesto;
    /// <summary>
    /// Result of the latest Atualizador.Verificar. Its Plano says whether anything must be
    /// downloaded or deleted; many methods return early while it is null.
    /// </summary>
    private ResultadoVerificacao? _verificacao;

    /// <summary>
    /// Exists only while Executar runs. It is linked to _fechando, so closing the window also
    /// cancels the current operation.
    /// </summary>
    private CancellationTokenSource? _cancelar;
    /// <summary>
    /// Cancelled once, in AoFechar. Background requests use its token, and the exception filters
    /// compare against it to tell a shutdown from an ordinary timeout.
    /// </summary>
    private readonly CancellationTokenSource _fechando = new();
    /// <summary>
    /// _progresso is written from network threads and read by the drawing timer, so both sides take
    /// this lock.
    /// </summary>
    private readonly object _travaProgresso = new();
    /// <summary>
    /// Timestamped byte counts for Velocidade's sliding average. Only the UI thread touches it,
    /// from the timer, and IniciarProgresso clears it.
    /// </summary>
    private readonly Queue<(DateTime Hora, long Bytes)> _amostras = new();
    /// <summary>
    /// True while Executar runs an action. It disables most buttons, and the update flow postpones
    /// its work while it is set.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// True during account requests (create, resend verification, sign out). It blocks the play and
    /// account buttons so two requests do not overlap.
    /// </summary>
    private bool _contaOcupada;
    /// <summary>
    /// Set only for a game this window launched, and cleared when AcompanharJogo sees it exit.
    /// JogoAbertoAgora also looks for a running process.
    /// </summary>
    private bool _jogoAberto;
    private bool _modoCriar;
    /// <summary>
    /// Last progress report received, or null before the first one. DesenharProgresso draws nothing
    /// while it is null.
    /// </summary>
    private ProgressoAtualizacao? _progresso;
    /// <summary>
    /// Redraws progress every 250 ms while IniciarProgresso has it running.
    /// </summary>
    private readonly DispatcherTimer _relogio;

    /// <summary>Configurações do jogo (config-jogo.json da pasta dele).</summary>
    private readonly ArquivoConfigJogo _configJogo;
    /// <summary>
    /// Native monitor resolution. It feeds the game config defaults and the resolution list.
    /// </summary>
    private readonly (int Largura, int Altura) _nativa;
    /// <summary>
    /// The combo lists are built once and then reused by each open of the settings panel.
    /// </summary>
    private bool _combosPreenchidos;
    /// <summary>
    /// Raised while code sets combo values, so the SelectionChanged handlers do not treat those
    /// changes as user edits.
    /// </summary>
    private bool _mostrandoConfig;

    private readonly ArquivoSessao _arquivoSessao;
    private SessaoSalva? _sessao;

    /// <summary>
    /// Same role as _mostrandoConfig, for the launcher preference controls.
    /// </summary>
    private bool _carregandoPreferencias;
    /// <summary>
    /// Set after uninstalling. It stops update checks and keeps AoFechar from writing the config
    /// back into the folder being removed.
    /// </summary>
    private bool _desinstalado;
    private readonly Instalador _instalador = IntegracaoWindows.NovoInstalador();

    /// <summary>
    /// Every 15 s it calls BatidaVerificacao; AoFechar stops it.
    /// </summary>
    private readonly DispatcherTimer _relogioVerificacao;
    private readonly NotificacaoWindows _notificacao;
    /// <summary>
    /// Decides whether a check should run now, what to do with a pending launcher or game update,
    /// and tracks failures, pauses and postponed applications.
    /// </summary>
    private readonly AgendaAtualizacoes _agenda = new();
    /// <summary>
    /// Sent back with each manifest request, so the response can report NaoMudou instead of
    /// carrying the full manifest again.
    /// </summary>
    private string? _etagManifesto;
    private string? _hashManifesto;
    /// <summary>
    /// A manifest received by a check but not yet applied. UsarManifesto clears it.
    /// </summary>
    private Manifesto? _manifestoNovo;
    /// <summary>
    /// Details of a newer launcher on the server, or null. Comparing Sha256 keeps the same version
    /// from being logged twice.
    /// </summary>
    private InfoLauncher? _launcherNovo;
    /// <summary>
    /// Set only when a verification finds the folder fully up to date, so it reflects what is
    /// really installed. The required-update check compares it against the manifest's protocol.
    /// </summary>
    private int? _protocoloInstalado;
    /// <summary>
    /// Off until AoAbrir finishes its startup flow, so neither the timer nor window activation
    /// starts a check too early.
    /// </summary>
    private bool _vigiando;
    /// <summary>
    /// Guards AplicarPendencias against re-entry. A second call while one runs is turned into a
    /// postponement.
    /// </summary>
    private bool _aplicandoPendencias;
    /// <summary>
    /// True once the launcher version was checked during startup, so the opening update check does
    /// not ask the server again.
    /// </summary>
    private bool _launcherConferidoAoAbrir;
    /// <summary>
    /// Mirrors the erro flag of the last MostrarEstado. A successful check while it is true
    /// re-applies pending work, which replaces the old error text.
    /// </summary>
    private bool _erroNaTela;

    /// <summary>
    /// True only while Aplicar is downloading. It changes the play button text and tells
    /// Cancelar_Click to record a pause.
    /// </summary>
    private bool _baixandoJogo;
    private string _versaoBaixando = "";
    /// <summary>
    /// Chosen when a download starts: true when the executable is missing, which switches the
    /// progress text from updating to installing.
    /// </summary>
    private bool _instalandoDoZero;
    /// <summary>
    /// Joined text of the last news list shown; null until a load succeeds. It lets repeated loads
    /// skip rebuilding identical cards.
    /// </summary>
    private string? _assinaturaNovidades;

    public MainWindow()
    {
        // Must run first, because the code below reads and writes named controls.
        InitializeComponent();

        // A saved game folder that PastaJogo.Avaliar rejects is replaced by the default folder and
        // logged; the launcher does not stop.
        _config = ConfiguracaoLauncher.Carregar(_caminhos, _log);
        var erro = PastaJogo.Avaliar(_config.PastaJogo, _caminhos);
        if (erro != null)
        {
            _log.Aviso($"Pasta do jogo salva não pode ser usada ({erro}); voltando para a padrão.");
            _config.PastaJogo = _caminhos.PastaJogoPadrao;
        }
        // Server addresses come from the already corrected config, before any client that uses
        // them is created.
        _enderecos = EnderecosServidor.De(_config, _log);

        _httpApi = App.CriarHttp(TimeSpan.FromSeconds(20));
        _httpArquivos = App.CriarHttp(Timeout.InfiniteTimeSpan);
        _api = new ClienteApi(_httpApi, _enderecos, _log);
        // The updater's Baixador uses the infinite-timeout client, because it downloads game
        // files.
        _atualizador = new Atualizador(_caminhos, new Baixador(_httpArquivos, _enderecos, null, _log), _log);
        _monitor = new MonitorServidores(_log);
        // The native resolution is read once and passed to ArquivoConfigJogo, which uses it for
        // defaults.
        _nativa = MonitorWindows.Nativa();
        _configJogo = new ArquivoConfigJogo(_caminhos.ConfigJogo, _nativa.Largura, _nativa.Altura);

        CampoEmail.Text = _config.Email ?? "";
        CaixaLembrar.IsChecked = _config.LembrarEmail;
        CaixaLembrarMim.IsChecked = _config.LembrarDeMim;
        // The session file goes through a DPAPI protector. Reading it now decides whether the
        // session panel or the login form shows, and MostrarSessao also sets _sessao.
        _arquivoSessao = new ArquivoSessao(_caminhos.Sessao, new ProtetorDpapi(), _log);
        MostrarSessao(_arquivoSessao.Ler(DateTimeOffset.UtcNow));
        ListaServidores.ItemsSource = _servidores;
        TextoVersaoLauncher.Text = Textos.VersaoLauncher(App.VersaoLauncher);
        TextoRodape.Text = Textos.Rodape(App.VersaoLauncher);
        if (App.Tem("--minimizado"))
        {
            // Aberto pelo início automático do Windows já na bandeja,
            // para não abrir uma janela quando o computador liga.
            WindowState = WindowState.Minimized;
        }
        // Both timers are created stopped; IniciarProgresso starts the progress one.
        _relogio = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) => DesenharProgresso(), Dispatcher);
        _relogioVerificacao = new DispatcherTimer(TimeSpan.FromSeconds(15), DispatcherPriority.Background,
            (_, _) => BatidaVerificacao(), Dispatcher);
        _notificacao = new NotificacaoWindows(this);

        // Activation and every state change except minimizing call JanelaVoltou, so returning to
        // the window triggers a check.
        Loaded += AoAbrir;
        Closing += AoFechar;
        Activated += (_, _) => JanelaVoltou();
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) JanelaVoltou(); };
    }

    private string Pasta => _config.PastaJogo;
    /// <summary>
    /// Falls back to a fixed file name when there is no manifest or its executable name is empty.
    /// </summary>
    private string Executavel => _manifesto?.Executavel is { Length: > 0 } exe ? exe : "Draledor.exe";
    /// <summary>
    /// Protocol required by the manifest in use; it is sent with login and used by the
    /// required-update rule.
    /// </summary>
    private int ProtocoloAtual => ClienteApi.ProtocoloDe(_manifesto);
    private bool ForaDaTela => !IsVisible || WindowState == WindowState.Minimized;

    /// <summary>
    /// Async void event handler. Exceptions thrown by awaited code outside Executar are not caught
    /// here.
    /// </summary>
    private async void AoAbrir(object sender, RoutedEventArgs e)
    {
        // Focus goes to the play button with a saved session, to the email when it is empty,
        // otherwise to the password.
        if (_sessao != null) BotaoJogar.Focus();
        else if (string.IsNullOrEmpty(CampoEmail.Text)) CampoEmail.Focus();
        else CampoSenha.Focus();

        // A self-update at startup happens only in a published build that was not just reopened by
        // an update and whose game is not running. If it reopens the launcher, this instance stops
        // here.
        if (App.EhPublicado && !App.Tem("--atualizado")
            && !IniciadorJogo.EstaAberto(Pasta, Executavel))
        {
            _launcherConferidoAoAbrir = true;
            var reabrindo = false;
            await Executar(async ct => reabrindo = await AutoAtualizar(ct));
            if (reabrindo) return;
        }
        // Reopened after an update: the startup launcher check counts as done, and the footer
        // confirms the new version.
        if (App.Tem("--atualizado"))
        {
            _launcherConferidoAoAbrir = true;
            MostrarLauncherAtualizado();
        }
        // Servers load without being awaited, so the update check below starts at the same time.
        _ = CarregarServidores();

        // From here on the timer and window activation can start checks.
        _vigiando = true;
        await VerificarAtualizacoes(MotivoVerificacao.Abertura);
    }

    /// <summary>Procura e instala uma versão nova. Devolve true se reabriu o launcher.</summary>
    private async Task<bool> AutoAtualizar(CancellationToken ct)
    {
        // Status text is set before the download starts; the progress bar appears only through the
        // start callback.
        MostrarEstado("Procurando atualização do launcher...");
        // The start callback switches to the UI thread with Dispatcher.Invoke, because
        // AutoAtualizacao may call it from another thread. The progress callback only stores a
        // report under the lock, tagged AtualizandoLauncher.
        var resultado = await new AutoAtualizacao(_httpArquivos, _enderecos, _caminhos, _log)
            .Executar(App.ExeAtual,
                () => Dispatcher.Invoke(() => IniciarProgresso("Atualizando o launcher...")),
                (feito, total) => { lock (_travaProgresso) _progresso = new ProgressoAtualizacao(
                    EtapaAtualizacao.AtualizandoLauncher, feito, total, 0, 1); },
                ct, App.CarregarTodasAsBibliotecas);

        PararProgresso();
        // Any result other than Instalada, such as no update or a failure, leaves this launcher
        // running.
        if (resultado != ResultadoAutoAtualizacao.Instalada) return false;

        MostrarEstado("Launcher atualizado. Reabrindo...");
        var argumentos = new List<string> { "--atualizado" };
        // A window that was hidden or minimized reopens minimized, so a background update does not
        // pop up a window.
        if (ForaDaTela) argumentos.Add("--minimizado");
        // The tray or notification is removed before this process hands over to the new launcher.
        _notificacao.Remover();

        return App.ReabrirEm(App.ExeAtual, argumentos, true);
    }

    private void MostrarLauncherAtualizado()
    {
        // Confirms in the footer, and as a notification if the window is hidden or minimized.
        var texto = Textos.LauncherAtualizadoPara(App.VersaoLauncher);
        MostrarRodape(texto, sucesso: true);
        if (ForaDaTela) _notificacao.Mostrar("DranoDex", Textos.NotificacaoLauncherAtualizado(App.VersaoLauncher));

        // A confirmação some sozinha do rodapé após um instante.
        var volta = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Restores the default footer only if it still shows this text, so a newer message set in
        // the meantime is kept.
        volta.Tick += (_, _) =>
        {
            volta.Stop();
            if (TextoRodape.Text == texto) MostrarRodape();
        };
        volta.Start();
    }

    /// <summary>
    /// Passada completa: novidades, manifesto e versão do launcher.
    /// </summary>
    private async Task VerificarAtualizacoes(MotivoVerificacao motivo)
    {
        var agora = DateTime.UtcNow;
        // Skips checks before startup ends, after uninstall and while closing; the agenda then
        // limits how often checks run for each reason.
        if (!_vigiando || _desinstalado || _fechando.IsCancellationRequested) return;
        if (_ocupado || !_agenda.DeveVerificar(agora, motivo)) return;

        // Only the check at window open reports progress and errors on screen; background checks
        // stay silent.
        var visivel = motivo == MotivoVerificacao.Abertura;
        // Failures before this run: used below to log only the first failure in a row and to
        // re-apply once the server answers again.
        var falhasAntes = _agenda.FalhasSeguidas;
        var falou = false;
        var manifestoMudou = false;
        // Comecou and the Terminou in finally always come in pairs, so the agenda can tell whether
        // a check is running and whether it got an answer.
        _agenda.Comecou(agora);
        try
        {
            // News loads alongside the check and is not awaited; its failures are handled inside.
            _ = CarregarNovidades();

            // A launcher check runs for background reasons, or at opening when startup did not
            // already check.
            var procurarLauncher = App.EhPublicado
                && (!visivel || !_launcherConferidoAoAbrir);
            var tarefaLauncher = procurarLauncher
                ? ProcurarLauncherNovo() : Task.FromResult<InfoLauncher?>(null);

            if (visivel) MostrarEstado("Procurando atualizações...");
            try
            {
                // A conditional request; when nothing changed, NaoMudou is true and no manifest
                // arrives.
                var resposta = await _api.ObterManifestoSeMudou(
                    _etagManifesto, _hashManifesto, _fechando.Token);
                // The server answered, even if the manifest later turns out invalid; this is
                // passed to Terminou.
                falou = true;
                _etagManifesto = resposta.ETag;
                _hashManifesto = resposta.Hash;

                // The new manifest is only stored here. AplicarPendencias decides whether
                // verifying and downloading can start now.
                if (!resposta.NaoMudou && resposta.Manifesto != null)
                {
                    manifestoMudou = true;
                    // Só se guarda aqui; quem aplica é AplicarPendencias.
                    _manifestoNovo = resposta.Manifesto;
                    if (_manifesto != null && resposta.Manifesto.Versao != _manifesto.Versao)
                        _log.Info($"Versão nova do jogo publicada: {resposta.Manifesto.Versao} (em uso: {_manifesto.Versao}).");
                }
            }
            catch (ManifestoInvalidoException erro)
            {
                // An invalid manifest still counts as an answer, so it does not add a network
                // failure; only the first ten problems are logged.
                falou = true;
                _log.Erro("Manifesto inválido: " + string.Join("; ", erro.Problemas.Take(10)));
                if (visivel)
                    MostrarEstado("A lista de arquivos recebida do servidor é inválida. Tente de novo mais tarde.", erro: true);
            }
            catch (Exception erro) when ((erro is HttpRequestException or JsonException
                or TaskCanceledException) && !_fechando.IsCancellationRequested)
            {
                // Only the first failure in a row is logged, so a server that stays offline does
                // not add a line to the log every cycle.
                if (falhasAntes == 0)
                    _log.Aviso("Verificação de atualizações sem resposta; tenta de novo depois: " + Registro.Descrever(erro));
                if (visivel)
                    MostrarEstado("Não foi possível verificar atualizações. Verifique sua internet.", erro: true);
            }

            // Awaited after the manifest request so both lookups ran in parallel. The Sha256
            // comparison keeps the same version from being logged again.
            var launcherNovo = await tarefaLauncher;
            if (launcherNovo != null && launcherNovo.Sha256 != _launcherNovo?.Sha256)
            {
                _launcherNovo = launcherNovo;
                _log.Info("Versão nova do launcher publicada: " + launcherNovo.Versao + ".");
            }
        }
        catch (OperationCanceledException) when (_fechando.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            _agenda.Terminou(DateTime.UtcNow, falou);
        }

        // Applies pending work when the screen should refresh (opening, game closed), when the
        // manifest changed, or when the server answered again after failures or with an error on
        // screen. For example, falhasAntes = 3 and falou = true gives aplicar = true, even with an
        // unchanged manifest.
        var atualizouTela = motivo is MotivoVerificacao.Abertura or MotivoVerificacao.JogoFechou;
        var aplicar = atualizouTela || manifestoMudou || (falou && (falhasAntes > 0 || _erroNaTela));
        await AplicarPendencias(aplicar);
    }

    /// <summary>
    /// Launcher novo no servidor? Falha na consulta vira só um aviso no log.
    /// </summary>
    private async Task<InfoLauncher?> ProcurarLauncherNovo()
    {
        // The filter swallows every failure except a cancellation caused by closing; a timeout
        // while the window stays open becomes a warning and null.
        try
        {
            return await new AutoAtualizacao(_httpArquivos, _enderecos, _caminhos, _log)
                .ProcurarVersaoNova(App.ExeAtual, _fechando.Token);
        }
        catch (Exception erro) when (erro is not OperationCanceledException || !_fechando.IsCancellationRequested)
        {
            _log.Aviso("Consulta da versão do launcher falhou: " + Registro.Descrever(erro));
            return null;
        }
    }

    /// <summary>
    /// Antes de entrar, procura um launcher mais novo e aplica o que ficar pendente.
    /// </summary>
    private async Task ProcurarLauncherAntesDeJogar()
    {
        // Nothing to do outside published builds, or when a newer launcher is already known.
        if (!App.EhPublicado || _launcherNovo != null) return;
        try
        {
            var novo = await ProcurarLauncherNovo();
            if (novo == null) return;
            _launcherNovo = novo;
            _log.Info("Versão nova do launcher publicada: " + novo.Versao + ".");
            // Not awaited by Jogar_Click. AplicarPendencias runs while play may hold _ocupado, and
            // the agenda's DecidirLauncher receives that state.
            await AplicarPendencias(false);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Troca o launcher pendente e/ou o manifesto, e baixa o jogo se precisar.</summary>
    private async Task AplicarPendencias(bool atualizarTela)
    {
        // When a call is already applying, this one is turned into a postponement, which
        // BatidaVerificacao and AcompanharJogo pick up later.
        if (_desinstalado || _fechando.IsCancellationRequested) return;
        if (_aplicandoPendencias) { _agenda.Adiar(); return; }
        _aplicandoPendencias = true;
        // Tells the agenda that an application is under way before any decision is made.
        _agenda.AplicandoPendencias();
        try
        {
            var jogoAberto = JogoAbertoAgora();

            // The agenda chooses from three facts: a newer launcher exists, the game is open, an
            // operation is running.
            switch (_agenda.DecidirLauncher(_launcherNovo != null, jogoAberto, _ocupado))
            {
                case AcaoLauncher.Reiniciar:
                    // If AutoAtualizar reopened the launcher, this process is on its way out and
                    // stops. Otherwise the pending launcher is dropped and the screen is
                    // refreshed.
                    var reabrindo = false;
                    await Executar(async ct => reabrindo = await AutoAtualizar(ct));
                    if (reabrindo) return;
                    _launcherNovo = null;
                    MostrarRodape();
                    atualizarTela = true;
                    break;
                case AcaoLauncher.GuardarParaFim:
                    MostrarRodape("Nova versão do launcher — será aplicada ao fechar o jogo");
                    break;
                case AcaoLauncher.AguardarDownload:
                    // The footer says the launcher waits for the download only while a game
                    // download is actually running.
                    if (_baixandoJogo)
                        MostrarRodape("Nova versão do launcher — será aplicada ao terminar o download");
                    break;
            }

            // Busy with another operation: the manifest and download parts are postponed, not
            // skipped.
            if (_ocupado) { _agenda.Adiar(); return; }

            // The pending manifest is swapped in and the folder verified inside Executar, so the
            // UI shows busy and the work can be cancelled.
            if (_manifestoNovo is { } novo)
            {
                await Executar(async ct =>
                {
                    UsarManifesto(novo);
                    await Verificar(forcar: false, ct);
                });
                atualizarTela = true;
            }
            if (_manifesto == null || _verificacao == null) return;

            // Whether the folder needs work and whether the game is open now decide between
            // downloading, waiting, showing the pause, or just the summary.
            switch (_agenda.DecidirJogo(!_verificacao.Plano.EstaAtualizado, JogoAbertoAgora()))
            {
                case AcaoJogo.Baixar:
                    // The version is captured before the download, so the notification names the
                    // version that was downloaded.
                    var versao = _manifesto.Versao;
                    var baixou = false;
                    await Executar(async ct => baixou = await BaixarAtualizacao(ct));
                    // The agenda decides whether to notify, based on whether the window is hidden
                    // and whether the download finished up to date.
                    if (AgendaAtualizacoes.DeveNotificar(ForaDaTela, baixou))
                        _notificacao.Mostrar("DranoDex", Textos.NotificacaoJogoAtualizado(versao));
                    break;
                case AcaoJogo.AguardarJogoFechar:
                    MostrarAguardandoJogo();
                    break;
                case AcaoJogo.Colocar:
                    // Shown only on a screen refresh, so a background tick does not keep rewriting
                    // the pause message.
                    if (atualizarTela)
                    {
                        MostrarResumo();
                        MostrarDetalhe("Download pausado. Clique em JOGAR para continuar.");
                    }
                    break;
                default:
                    if (atualizarTela) MostrarResumo();
                    break;
            }
        }
        finally
        {
            // Always clears the guard and refreshes the buttons, including after an early return.
            _aplicandoPendencias = false;
            AtualizarBotoes();
        }
    }

    /// <summary>Baixa e revalida se preciso. True se o jogo está em dia no fim.</summary>
    private async Task<bool> BaixarAtualizacao(CancellationToken ct)
    {
        // Requires a completed verification; AplicarPendencias checks it before getting here.
        if (_verificacao!.Plano.EstaAtualizado) return true;

        // Antes de baixar: se o jogo abriu nesse meio tempo, a pasta é dele.
        if (IniciadorJogo.EstaAberto(Pasta, Executavel))
        {
            // The return value is ignored; the call records in the agenda that the download now
            // waits for the game to close.
            _agenda.DecidirJogo(baixar: true, jogoAberto: true);
            MostrarAguardandoJogo();
            return false;
        }

        _log.Info($"Atualização automática para a versão {_manifesto!.Versao}.");
        await Aplicar(ct);
        // True only if the verification run at the end of Aplicar finds nothing left to do.
        return _verificacao.Plano.EstaAtualizado;
    }

    /// <summary>
    /// Relógio da vigília de fundo: primeiro os pedidos de troca (que podem
    /// reabrir o launcher e não podem esperar), depois a vigília normal.
    /// </summary>
    private void BatidaVerificacao()
    {
        if (!_vigiando || _desinstalado || _fechando.IsCancellationRequested) return;
        // JogoAbertoAgora is passed as a method, so the agenda can ask whether the game is open
        // only when it needs to. Both calls are fire-and-forget; each handles its own errors and
        // guards.
        if (_agenda.DeveAplicarPendencias(JogoAbertoAgora, _ocupado || _aplicandoPendencias))
            _ = AplicarPendencias(atualizarTela: true);
        else
            _ = VerificarAtualizacoes(MotivoVerificacao.VigiliaFundo);
    }

    /// <summary>Janela voltou (foco, restaurar, bandeja): confere o que ficou pendente.</summary>
    private void JanelaVoltou()
    {
        // Removes the tray or notification first, because the user is back at the window.
        _notificacao.Remover();
        if (_vigiando) _ = VerificarAtualizacoes(MotivoVerificacao.JanelaVoltou);
    }

    /// <summary>
    /// The flag covers a game this window launched; the process check covers one started some other
    /// way.
    /// </summary>
    private bool JogoAbertoAgora() => _jogoAberto || IniciadorJogo.EstaAberto(Pasta, Executavel);

    private void UsarManifesto(Manifesto m)
    {
        _manifesto = m;
        _manifestoNovo = null;
        // The monitor compares server readings against the protocol of the manifest now in use.
        _monitor.ProtocoloEsperado = ProtocoloAtual;
    }

    private void MostrarAguardandoJogo()
    {
        if (_manifesto == null) return;
        // Passing jogoAberto: true makes the agenda judge whether the installed protocol is too
        // old to play, even though play is not possible yet.
        var forcada = AgendaAtualizacoes.ExigeAtualizarParaJogar(
            _protocoloInstalado, ProtocoloAtual, jogoAberto: true);
        MostrarEstado(
            forcada ? Textos.ObrigatoriaAoFecharJogo(_manifesto.Versao) : Textos.ProntaAoFecharJogo(_manifesto.Versao),
            forcada);
    }

    private void MostrarRodape(string? aviso = null, bool sucesso = false)
    {
        TextoRodape.Text = aviso ?? Textos.Rodape(App.VersaoLauncher);
        // Colour comes from the arguments: success uses Sucesso, the default footer TextoSec, and
        // any other notice Texto.
        TextoRodape.Foreground = (Brush)FindResource(sucesso ? "Sucesso" : aviso == null ? "TextoSec" : "Texto");
    }

    /// <summary>
    /// Used after a folder change without moving files. It downloads only if verification left
    /// work, and never while the game runs.
    /// </summary>
    private async Task BaixarSeFaltar(CancellationToken ct)
    {
        if (_verificacao == null || _verificacao.Plano.EstaAtualizado) return;
        if (IniciadorJogo.EstaAberto(Pasta, Executavel))
        {
            MostrarEstado("Feche o jogo antes de atualizar ou reparar os arquivos.", erro: true);
            return;
        }
        await Aplicar(ct);
    }

    private void AoFechar(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels the running operation and then every background request, stops the timer and
        // disposes the notification, before the config is saved.
        _cancelar?.Cancel();
        _fechando.Cancel();
        _relogioVerificacao.Stop();
        _notificacao.Dispose();
        // Depois de uma desinstalação não há para onde escrever: o launcher.json
        // só sumiria de novo. Salvar aqui re-criaria a pasta que o
        // RemoverDepoisDeFechar apaga em seguida.
        if (!_desinstalado) SalvarConfigLauncher();
        _monitor.Dispose();
    }

    private void SalvarConfigLauncher()
    {
        // A senha NUNCA entra aqui.
        try
        {
            // Saved values come from the screen. The email is kept only when "remember" is checked
            // and the field is not blank; otherwise null clears any email saved before.
            _config.LembrarEmail = CaixaLembrar.IsChecked == true;
            _config.LembrarDeMim = CaixaLembrarMim.IsChecked == true;
            _config.Email = _config.LembrarEmail && !string.IsNullOrWhiteSpace(CampoEmail.Text)
                ? CampoEmail.Text.Trim() : null;
            // A write failure only leaves a warning in the log, because this is also called during
            // closing.
            _config.Salvar(_caminhos);
        }
        catch (Exception erro) { _log.Aviso("launcher.json não foi salvo: " + erro.Message); }
    }

    // -------------------------------------------------------------------
    // Novidades e servidores
    // -------------------------------------------------------------------

    /// <summary>Sem conexão, mantém o que já está na tela.</summary>
    private async Task CarregarNovidades()
    {
        try
        {
            // Every background check calls this, so the same list returns again and again.
            var lista = await _api.ObterNovidades(_fechando.Token);
            // A vigília de fundo volta aqui a cada rodada; sem esta
            // comparação o WPF recriaria os cards a cada vez.
            var assinatura = string.Join("\n", lista.Select(
                n => $"{n.Tipo}|{n.Fixado}|{n.EmBreve}|{n.Titulo}|{n.Data}|{n.Resumo}|{n.Url}"));
            // Identical content: the existing cards stay, with no rebuild.
            if (assinatura == _assinaturaNovidades) return;
            _assinaturaNovidades = assinatura;
            ListaNovidades.ItemsSource = lista.Select(n => new ItemNovidade(n)).ToList();
            NovidadesAviso.Text = "Sem novidades no momento";
            // The empty-list text shows only when the list has no items.
            NovidadesAviso.Visibility = lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception erro) when (!_fechando.IsCancellationRequested)
        {
            _log.Aviso("Novidades indisponíveis: " + Registro.Descrever(erro));
            // A list shown earlier stays; the empty-list text appears only if nothing ever loaded.
            if (_assinaturaNovidades != null) return;
            NovidadesAviso.Text = "Sem novidades no momento";
            NovidadesAviso.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) { }
    }

    private async Task CarregarServidores()
    {
        List<ServidorJogo> servidores;
        // Any failure while the window is open becomes an empty list, which leads to the message
        // below.
        try { servidores = await _api.ObterServidores(_fechando.Token); }
        catch (Exception erro) when (!_fechando.IsCancellationRequested)
        {
            _log.Aviso("Lista de servidores indisponível: " + Registro.Descrever(erro));
            servidores = [];
        }
        catch (OperationCanceledException) { return; }

        if (servidores.Count == 0)
        {
            ServidoresAviso.Text = "Não foi possível carregar a lista de servidores.";
            return;
        }

        // Runs once per window. The saved server is selected if present, otherwise the first one;
        // an empty list already returned above, so [0] exists.
        foreach (var s in servidores) _servidores.Add(new ItemServidor(s));
        ListaServidores.SelectedItem = _servidores.FirstOrDefault(s => s.Id == _config.ServidorId) ?? _servidores[0];
        ServidoresAviso.Visibility = Visibility.Collapsed;
        ListaServidores.Visibility = Visibility.Visible;

        // Subscribed only after the list is filled. BeginInvoke queues the update on the UI
        // thread, and readings for servers not in the list are ignored.
        _monitor.Atualizado += leituras =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var l in leituras)
                    _servidores.FirstOrDefault(s => s.Id == l.Servidor.Id)?.Atualizar(l);
                AtualizarBotoes();
            }));
        _monitor.Iniciar(servidores);
    }

    private void Servidor_Selecionado(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Also fires when CarregarServidores sets the selection. It saves only when the id
        // actually changed, as in the first-server fallback.
        if (ListaServidores.SelectedItem is ItemServidor s && s.Id != _config.ServidorId)
        {
            _config.ServidorId = s.Id;
            SalvarConfigLauncher();
        }
        AtualizarBotoes();
    }

    private ItemServidor? ServidorEscolhido => ListaServidores.SelectedItem as ItemServidor;

    // -------------------------------------------------------------------
    // Jogar, reparar
    // -------------------------------------------------------------------

    private async Task Executar(Func<CancellationToken, Task> acao)
    {
        // Runs one action at a time: a call while another is running returns at once, without
        // queuing.
        if (_ocupado) return;
        _ocupado = true;
        // Linked to _fechando, so either the cancel button or closing the window ends the action.
        _cancelar = CancellationTokenSource.CreateLinkedTokenSource(_fechando.Token);
        AtualizarBotoes();
        try { await acao(_cancelar.Token); }
        catch (OperationCanceledException) when (_cancelar.IsCancellationRequested)
        {
            if (!_fechando.IsCancellationRequested) MostrarEstado("Download cancelado.");
            _log.Info("Operação cancelada.");
        }
        catch (ErroDownloadException erro)
        {
            MostrarEstado(erro.Message, erro: true);
        }
        catch (Exception erro)
        {
            _log.Erro("Falha na operação", erro);
            MostrarEstado("Aconteceu um erro inesperado. Os detalhes foram gravados no log do launcher.", erro: true);
        }
        finally
        {
            // Always stops progress, disposes the source, clears _ocupado and re-enables the
            // buttons, in that order.
            PararProgresso();
            _cancelar.Dispose();
            _cancelar = null;
            _ocupado = false;
            AtualizarBotoes();
        }
    }

    private async Task<bool> ObterManifesto(CancellationToken ct)
    {
        MostrarEstado("Procurando atualizações...");
        try
        {
            // No ETag or hash is sent, so the server always returns a full manifest; the
            // null-forgiving operator relies on that.
            var resposta = await _api.ObterManifestoSeMudou(null, null, ct);
            _etagManifesto = resposta.ETag;
            _hashManifesto = resposta.Hash;
            UsarManifesto(resposta.Manifesto!);
            return true;
        }
        catch (ManifestoInvalidoException erro)
        {
            // Uma lista de arquivos com problema nunca vira download.
            _log.Erro("Manifesto inválido: " + string.Join("; ", erro.Problemas.Take(10)));
            MostrarEstado("A lista de arquivos recebida do servidor é inválida. Tente de novo mais tarde.", erro: true);
        }
        catch (Exception erro) when ((erro is HttpRequestException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.Erro("Não foi possível obter o manifesto", erro);
            MostrarEstado("Não foi possível verificar atualizações. Verifique sua internet.", erro: true);
        }
        return false;
    }

    private async Task Verificar(bool forcar, CancellationToken ct)
    {
        IniciarProgresso(forcar ? "Conferindo todos os arquivos..." : "Conferindo arquivos...");
        // The null-forgiving operator depends on callers having loaded a manifest first.
        _verificacao = await _atualizador.Verificar(Pasta, _manifesto!,
            forcarTudo: forcar, NovoProgresso(), ct);
        // The installed protocol is recorded only for a fully up-to-date folder, so a partial
        // download never raises it.
        if (_verificacao.Plano.EstaAtualizado) _protocoloInstalado = ProtocoloAtual;
        PararProgresso();
        MostrarResumo();
    }

    private async Task Aplicar(CancellationToken ct)
    {
        _versaoBaixando = _manifesto!.Versao;
        // Checked before downloading: a missing executable means a first install and changes the
        // progress text.
        _instalandoDoZero = !ExecutavelExiste();

        _baixandoJogo = true;
        AtualizarBotoes();
        IniciarProgresso(_instalandoDoZero ? Textos.InstalandoVersao(_versaoBaixando, 0) : Textos.AtualizandoPara(_versaoBaixando, 0));
        BotaoCancelar.Visibility = Visibility.Visible;
        // The finally clears the download UI even when cancelled or failed; verification
        // afterwards runs only if the download completed.
        try { await _atualizador.Aplicar(Pasta, _verificacao!, NovoProgresso(), ct); }
        finally
        {
            _baixandoJogo = false;
            BotaoCancelar.Visibility = Visibility.Collapsed;
            PararProgresso();
            AtualizarBotoes();
        }
        // Verifies again after downloading, so _verificacao and the summary show what is really on
        // disk.
        await Verificar(forcar: false, ct);
    }

    /// <summary>
    /// Confere o que precisa; baixa só o que faltar. Sem manifesto válido,
    /// segue com o que já está instalado.
    /// </summary>
    private async Task<bool> PrepararJogo(bool forcar, CancellationToken ct)
    {
        // With no manifest from the server, play is allowed only if a manifest was loaded earlier
        // and the executable exists. On first launch offline this returns false.
        if (!await ObterManifesto(ct)) return _manifesto != null && ExecutavelExiste();
        await Verificar(forcar, ct);
        if (_verificacao!.Plano.EstaAtualizado) return true;

        // Files need work but the game is running: nothing is downloaded, and the caller does not
        // ask for a ticket.
        if (IniciadorJogo.EstaAberto(Pasta, Executavel))
        {
            MostrarEstado("Feche o jogo antes de atualizar ou reparar os arquivos.", erro: true);
            return false;
        }
        await Aplicar(ct);
        return _verificacao.Plano.EstaAtualizado;
    }

    /// <summary>Se a pasta já tem o jogo. Um caminho inválido é "não", nunca um erro na tela.</summary>
    private bool ExecutavelExiste()
    {
        // Any exception from resolving the path inside the folder or from checking the file counts
        // as "not installed".
        try { return File.Exists(CaminhoSeguro.ResolverDentro(Pasta, Executavel)); }
        catch { return false; }
    }

    /// <summary>Mostra na barra inferior o estado da pasta do jogo.</summary>
    private void MostrarResumo()
    {
        if (_verificacao == null || _manifesto == null) return;
        var plano = _verificacao.Plano;

        // Order of checks: up to date, then required update, then cleanup only, then install or
        // update with counts and sizes.
        if (plano.EstaAtualizado)
        {
            MostrarEstado(_jogoAberto ? "Jogo aberto. Bom jogo!" : Textos.Atualizado(_manifesto.Versao));
            return;
        }
        // Protocolo mínimo NOVO no manifesto: o instalado vence qualquer
        // manifesto antigo em cache (_protocoloInstalado só é marcado com a
        // pasta em dia de verdade).
        if (AgendaAtualizacoes.ExigeAtualizarParaJogar(
            _protocoloInstalado, ProtocoloAtual, jogoAberto: true))
        {
            MostrarEstado(Textos.AtualizacaoObrigatoria(_manifesto.Versao), erro: true);
            return;
        }
        // Nothing to download but files to delete: the text reports only the number of files to
        // remove.
        if (plano.Baixar.Count == 0)
        {
            MostrarEstado(Textos.SoLimpeza(plano.Apagar.Count));
            return;
        }
        var qtd = plano.Baixar.Count;
        MostrarEstado(!ExecutavelExiste()
            ? Textos.InstalacaoNecessaria(qtd, plano.BytesBaixar)
            : Textos.AtualizacaoDisponivel(qtd, plano.BytesBaixar));
    }

    private async void Jogar_Click(object sender, RoutedEventArgs e)
    {
        // Session and fields are read once, so changes during the awaits below do not affect this
        // attempt.
        var sessaoAtiva = _sessao;
        var email = CampoEmail.Text.Trim();
        var senha = CampoSenha.Password;
        // Sessão ativa já lembra este computador: sem e-mail nem senha.
        var lembrar = sessaoAtiva == null && CaixaLembrarMim.IsChecked == true;
        EsconderMensagemEntrar();

        // Email and password are required only without a saved session; focus goes to the first
        // empty field.
        if (sessaoAtiva == null && (email.Length == 0 || senha.Length == 0))
        {
            MostrarMensagemEntrar("Preencha o e-mail e a senha.", erro: true);
            (email.Length == 0 ? (UIElement)CampoEmail : CampoSenha).Focus();
            return;
        }
        var servidor = ServidorEscolhido;
        // A null server, as when the list never loaded, does not block play; only a selected
        // server that cannot be played does.
        if (servidor is { PodeJogar: false })
        {
            MostrarMensagemEntrar("Escolha um servidor disponível para jogar.", erro: true);
            return;
        }

        // 426 = o servidor pede uma versão mais nova. Confere todos os
        // arquivos, repara e obtém o manifesto outra vez; só então pede o
        // ticket de novo.
        _agenda.RetomarDownload();

        // Procura um launcher novo em paralelo, sem atrasar a entrada.
        _ = ProcurarLauncherAntesDeJogar();

        Process? jogo = null;
        // The whole sequence runs inside Executar, so it can be cancelled and other actions stay
        // blocked.
        await Executar(async ct =>
        {
            // Tudo conferido ANTES de qualquer pedido: o ticket, que vale
            // poucos minutos, é o último passo antes de abrir o jogo.
            if (!await PrepararJogo(forcar: false, ct)) return;
            var r = await PedirTicket(email, senha, sessaoAtiva, lembrar, ct);

            // Retries at most once. A second 426 after a full repair means the server wants a
            // version not yet published, and the attempt stops.
            if (!r.Sucesso && r.Atualizar)
            {
                _log.Aviso("Servidor pediu atualização (426). Conferindo todos os arquivos.");
                if (!await PrepararJogo(forcar: true, ct)) return;
                r = await PedirTicket(email, senha, sessaoAtiva, lembrar, ct);
                if (!r.Sucesso && r.Atualizar)
                {
                    MostrarMensagemEntrar("O servidor pede uma versão mais nova do que a disponível para download. Tente de novo em alguns minutos.", erro: true);
                    MostrarResumo();
                    return;
                }
            }

            if (!r.Sucesso)
            {
                // A rejected saved session is deleted, which brings back the login form for the
                // next attempt.
                if (r.SessaoInvalida)
                {
                    _log.Info("Sessão salva recusada pelo servidor; pedindo login.");
                    EsquecerSessao();
                    CampoSenha.Focus();
                }
                MostrarMensagemEntrar(r.Erro ?? "O servidor respondeu de um jeito inesperado. Tente de novo.", erro: true);
                // The resend-verification button shows only when the server asks for verification
                // and no saved session is in use.
                BotaoReenviar.Visibility = r.Verificar && _sessao == null ? Visibility.Visible : Visibility.Collapsed;
                MostrarResumo();
                return;
            }

            // The session is saved before the game opens, so a new long session survives even if
            // launching fails.
            GuardarSessao(r.Sessao, usouSessao: sessaoAtiva != null, lembrar);
            SalvarConfigLauncher();
            jogo = AbrirJogo(r);
        });

        // Null when an earlier step failed or was cancelled, or when launching failed.
        if (jogo == null) return;
        if (_config.AcaoAoAbrirJogo == AcaoAoAbrirJogo.FecharDepois)
        {
            _log.Info("Launcher fechado ao abrir o jogo (Configurações > Launcher > Ao abrir o jogo).");
            jogo.Dispose();
            Close();
            return;
        }
        await AcompanharJogo(jogo);
    }

    private async Task<ResultadoEntrada> PedirTicket(string email, string senha,
        SessaoSalva? sessao, bool lembrar, CancellationToken ct)
    {
        MostrarEstado("Entrando...");
        // A saved session logs in by token; otherwise email and password are sent, along with the
        // remember choice. Both send the chosen server, the protocol and the machine name.
        return sessao != null
            ? await _api.EntrarComSessao(sessao, ServidorEscolhido?.Id, ProtocoloAtual, Environment.MachineName, ct)
            : await _api.Entrar(email, senha, ServidorEscolhido?.Id, ProtocoloAtual, ct, lembrar, Environment.MachineName);
    }

    private void GuardarSessao(SessaoSalva? nova, bool usouSessao, bool lembrar)
    {
        // A session is written only if the server returned one and either a saved session was used
        // or "remember me" was checked. A password login without remembering saves nothing.
        if (nova == null || (!usouSessao && !lembrar)) return;
        try
        {
            _arquivoSessao.Salvar(nova);
            if (!usouSessao) _log.Info("Computador lembrado (sessão longa criada).");
            MostrarSessao(nova);
        }
        catch (Exception erro)
        {
            _log.Erro("Sessão não foi salva", erro);
            _arquivoSessao.Apagar();
            MostrarSessao(null);
            MostrarMensagemEntrar("Não foi possível lembrar este computador. Na próxima vez, entre com a senha.", erro: true);
        }
    }

    // -------------------------------------------------------------------
    // Sessão do computador
    // -------------------------------------------------------------------

    private void MostrarSessao(SessaoSalva? sessao)
    {
        // Also stores _sessao; null switches the screen back to the login form.
        _sessao = sessao;
        var logado = sessao != null;
        PainelSessao.Visibility = logado ? Visibility.Visible : Visibility.Collapsed;
        FormularioEntrar.Visibility = logado ? Visibility.Collapsed : Visibility.Visible;
        LinksEntrar.Visibility = logado ? Visibility.Collapsed : Visibility.Visible;
        BotaoTrocarConta.Visibility = logado ? Visibility.Visible : Visibility.Collapsed;
        if (sessao == null) return;

        TextoContaSessao.Text = sessao.Email;
        TextoContaSessao.ToolTip = sessao.Email;
        // The session's email is copied into the form and the password is cleared, so the form is
        // ready after "switch account".
        CampoEmail.Text = sessao.Email;
        CampoSenha.Clear();
    }

    private void EsquecerSessao()
    {
        _arquivoSessao.Apagar();
        MostrarSessao(null);
    }

    private async void TrocarConta_Click(object sender, RoutedEventArgs e)
    {
        var sessao = _sessao;
        // Ignored without a session or while another account request runs.
        if (sessao == null || _contaOcupada) return;
        _contaOcupada = true;
        AtualizarBotoes();
        MostrarMensagemEntrar("Saindo...");
        try { await EncerrarSessaoNoServidor(sessao); }
        finally
        {
            // The local session is forgotten in the finally, even when signing out on the server
            // failed.
            EsquecerSessao();
            _log.Info("Sessão salva encerrada (trocar de conta).");
            _contaOcupada = false;
            AtualizarBotoes();
            EsconderMensagemEntrar();
            CampoSenha.Focus();
        }
    }

    /// <summary>Limite curto: trocar conta nunca fica travado por causa do servidor.</summary>
    private async Task EncerrarSessaoNoServidor(SessaoSalva sessao)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(_fechando.Token);
        // Eight seconds at most, also cut short when the window closes. A timeout or cancellation
        // becomes a warning here; Sair already turns a network failure into one.
        limite.CancelAfter(TimeSpan.FromSeconds(8));
        // Sair receives the token cut off by the time limit.
        try { await _api.Sair(sessao.Token, limite.Token); }
        catch (OperationCanceledException)
        {
            _log.Aviso("Sair da sessão: servidor não respondeu a tempo.");
        }
    }

    /// <summary>Ticket pronto: abre o jogo e deixa uma linha para o suporte.</summary>
    private Process? AbrirJogo(ResultadoEntrada r)
    {
        Process jogo;
        try
        {
            // The DX11 compatibility flag is read from the game config each time, so a saved
            // change applies at the next launch.
            jogo = IniciadorJogo.Abrir(Pasta, Executavel, r.Ticket, r.Servidor, r.Porta,
                _configJogo.Ler(_log).CompatibilidadeDx11);
        }
        catch (Exception erro)
        {
            _log.Erro("Não foi possível abrir o jogo", erro);
            MostrarEstado("Não foi possível abrir o jogo.", erro: true);
            return null;
        }
        _log.Info($"Jogo aberto: {Executavel} (servidor {r.Servidor}:{r.Porta}).");
        // The password is cleared only after the game process starts.
        CampoSenha.Clear();
        _jogoAberto = true;
        AtualizarBotoes();
        MostrarEstado("Jogo aberto. Bom jogo!");
        // AcompanharJogo retoma a interface quando o jogo fecha.
        if (_config.AcaoAoAbrirJogo == AcaoAoAbrirJogo.VoltarMinimizado) EsconderNaBandeja();
        return jogo;
    }

    private void EsconderNaBandeja()
    {
        // Bandeja indisponível minimiza comum: janela nunca fica sumida.
        if (_notificacao.MostrarIcone("DranoDex (clique para abrir)")) Hide();
        else WindowState = WindowState.Minimized;
    }

    /// <summary>Espera o jogo fechar para liberar a interface (e aplicar um update pendente).</summary>
    private async Task AcompanharJogo(Process jogo)
    {
        try
        {
            // Waits with the closing token. If the window closes first, the method returns, but
            // the finally still disposes the process and clears _jogoAberto.
            await jogo.WaitForExitAsync(_fechando.Token);
            _log.Info($"Jogo fechado (código {jogo.ExitCode}).");
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            jogo.Dispose();
            _jogoAberto = false;
            AtualizarBotoes();
        }

        // Estava minimizado na bandeja: traz de volta antes dos efeitos.
        App.TrazerParaFrente(this);
        _notificacao.Remover();
        MostrarResumo();
        // Uma atualização publicada enquanto o jogo estava aberto é
        // conferida aqui.
        await VerificarAtualizacoes(MotivoVerificacao.JogoFechou);
        // Runs if the agenda was waiting for the game to close or had postponed an application, so
        // a download held back for the game starts now.
        if (_agenda.EsperandoJogoFechar || _agenda.AplicacaoAdiada) await AplicarPendencias(true);
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        // A pause is recorded only when a game download is being cancelled, so later checks do not
        // restart it on their own; Jogar_Click calls RetomarDownload.
        if (_baixandoJogo) _agenda.PausarDownload();
        _cancelar?.Cancel();
    }

    private async void Reparar_Click(object sender, RoutedEventArgs e)
    {
        await Executar(async ct =>
        {
            // Repair always fetches a fresh manifest, and refuses to run while the game is open.
            if (!await ObterManifesto(ct)) return;
            if (IniciadorJogo.EstaAberto(Pasta, Executavel))
            {
                MostrarEstado("Feche o jogo antes de atualizar ou reparar os arquivos.", erro: true);
                return;
            }
            // forcar: true checks every file, not only the usual verification, so damaged files
            // also show up in the plan.
            await Verificar(forcar: true, ct);
            if (!_verificacao!.Plano.EstaAtualizado) await Aplicar(ct);
            // The success text shows only if the folder ended up up to date; otherwise the summary
            // set by the last verification stays.
            if (_verificacao.Plano.EstaAtualizado)
            {
                MostrarEstado(Textos.Atualizado(_manifesto!.Versao));
                MostrarDetalhe("Todos os arquivos conferidos.");
            }
        });
    }

    private void Senha_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter counts only when the play button is enabled, so it follows the same busy,
        // game-open and server rules.
        if (e.Key == Key.Enter && BotaoJogar.IsEnabled)
        {
            e.Handled = true;
            Jogar_Click(sender, e);
        }
    }

    /// <summary>Reenvia o e-mail de verificação da conta.</summary>
    private async void Reenviar_Click(object sender, RoutedEventArgs e)
    {
        var email = CampoEmail.Text.Trim();
        var senha = CampoSenha.Password;
        // Resending verification needs both email and password, which go to the server along with
        // the protocol.
        if (email.Length == 0 || senha.Length == 0)
        {
            MostrarMensagemEntrar("Preencha o e-mail e a senha.", erro: true);
            return;
        }
        _contaOcupada = true;
        AtualizarBotoes();
        MostrarMensagemEntrar("Enviando...");
        try
        {
            var r = await _api.ReenviarVerificacao(email, senha, ProtocoloAtual, _fechando.Token);
            MostrarMensagemEntrar(r.Mensagem, erro: !r.Sucesso);
        }
        catch (OperationCanceledException) { }
        finally { _contaOcupada = false; AtualizarBotoes(); }
    }

    // -------------------------------------------------------------------
    // Criar conta
    // -------------------------------------------------------------------

    private async void CriarConta_Click(object sender, RoutedEventArgs e)
    {
        var email = CriarEmail.Text.Trim();
        var senha = CriarSenha.Password;

        string? aviso = null;
        // Only the first failing rule is shown, in this order: email format, 10 to 128 characters,
        // matching confirmation, terms, age.
        if (!FormatoEmail.IsMatch(email)) aviso = "Digite um e-mail válido.";
        else if (senha.Length < 10) aviso = "A senha precisa ter pelo menos 10 caracteres.";
        else if (senha.Length > 128) aviso = "A senha pode ter no máximo 128 caracteres.";
        else if (senha != CriarConfirmar.Password) aviso = "As senhas não são iguais.";
        else if (CaixaTermos.IsChecked != true) aviso = "É preciso aceitar os termos de uso e a política de privacidade.";
        else if (CaixaIdade.IsChecked != true) aviso = "O Draledor é para maiores de 16 anos.";

        if (aviso != null) { MostrarMensagem(MensagemCriar, aviso, erro: true); return; }

        _contaOcupada = true;
        AtualizarBotoes();
        MostrarMensagem(MensagemCriar, "Criando conta...");
        try
        {
            // The checkbox states are sent to the server as well as being checked here.
            var r = await _api.CriarConta(email, senha, CaixaTermos.IsChecked == true,
                CaixaIdade.IsChecked == true, _fechando.Token);
            if (!r.Sucesso) { MostrarMensagem(MensagemCriar, r.Mensagem, erro: true); return; }

            _log.Info("Conta criada pelo launcher.");
            // On success the login form is filled with the new credentials, the form switches back
            // to login and the resend-verification button appears.
            CampoEmail.Text = email;
            CampoSenha.Password = senha;
            CriarSenha.Clear();
            CriarConfirmar.Clear();
            TrocarModo(criar: false);
            MostrarMensagemEntrar(r.Mensagem, erro: false);
            BotaoReenviar.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) { }
        finally
        {
            _contaOcupada = false;
            AtualizarBotoes();
        }
    }

    private void ModoCriar_Click(object sender, RoutedEventArgs e)
    {
        // The login email is carried over so the user does not type it again.
        CriarEmail.Text = CampoEmail.Text;
        TrocarModo(criar: true);
        CriarEmail.Focus();
    }

    private void ModoEntrar_Click(object sender, RoutedEventArgs e) => TrocarModo(criar: false);

    private void TrocarModo(bool criar)
    {
        _modoCriar = criar;
        PainelEntrar.Visibility = criar ? Visibility.Collapsed : Visibility.Visible;
        PainelCriar.Visibility = criar ? Visibility.Visible : Visibility.Collapsed;
        // The server list is hidden in create mode; _modoCriar also disables the play button in
        // AtualizarBotoes.
        PainelServidores.Visibility = criar ? Visibility.Collapsed : Visibility.Visible;
        MensagemCriar.Visibility = Visibility.Collapsed;
        EsconderMensagemEntrar();
        AtualizarBotoes();
    }

    private void Site_Click(object sender, RoutedEventArgs e) => AbrirLink(_enderecos.Site.ToString());
    private void EsqueciSenha_Click(object sender, RoutedEventArgs e) => AbrirLink(_enderecos.Site.ToString());
    private void Novidade_Click(object sender, RoutedEventArgs e)
    {
        // A news item's link comes from the clicked element's Tag; an empty or non-text Tag does
        // nothing.
        if (sender is FrameworkElement f && f.Tag is string url && url.Length > 0) AbrirLink(url);
    }

    private static void AbrirLink(string url) => IntegracaoWindows.AbrirLink(url);
    private void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    // -------------------------------------------------------------------
    // Estado da interface
    // -------------------------------------------------------------------

    private void AtualizarBotoes()
    {
        // No selection, as with an empty list, counts as available; only a selected server with
        // PodeJogar false blocks play.
        var servidorDisponivel = ServidorEscolhido is not { PodeJogar: false };
        // The blocked notice appears only when the list loaded and the selected server cannot be
        // played.
        ServidorBloqueado.Visibility = servidorDisponivel || _servidores.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        BotaoJogar.IsEnabled = !_ocupado && !_jogoAberto && !_contaOcupada && !_modoCriar && servidorDisponivel;
        BotaoJogar.Content = _baixandoJogo ? "ATUALIZANDO..." : "JOGAR";
        // Smaller font for the longer download text; ClearValue returns to the value from the
        // style.
        if (_baixandoJogo) BotaoJogar.FontSize = 17;
        else BotaoJogar.ClearValue(System.Windows.Controls.Control.FontSizeProperty);
        BotaoReparar.IsEnabled = !_ocupado && !_jogoAberto;
        BotaoAlterarPasta.IsEnabled = !_ocupado && !_jogoAberto;
        BotaoCriar.IsEnabled = !_contaOcupada;
        BotaoReenviar.IsEnabled = !_contaOcupada;
        BotaoTrocarConta.IsEnabled = !_contaOcupada && !_ocupado;
    }

    private void MostrarEstado(string texto, bool erro = false)
    {
        TextoEstado.Text = texto;
        TextoEstado.Foreground = (Brush)FindResource(erro ? "Erro" : "Texto");
        // Each new status hides the detail line, so MostrarDetalhe must be called after
        // MostrarEstado.
        TextoDetalhe.Visibility = Visibility.Collapsed;
        // Tracks whether an error is on screen, for VerificarAtualizacoes' decision to re-apply.
        _erroNaTela = erro;
    }

    private void MostrarDetalhe(string texto)
    {
        TextoDetalhe.Text = texto;
        TextoDetalhe.Visibility = Visibility.Visible;
    }

    private void MostrarMensagemEntrar(string texto, bool erro = false)
        => MostrarMensagem(MensagemEntrar, texto, erro);

    private void EsconderMensagemEntrar()
    {
        MensagemEntrar.Visibility = Visibility.Collapsed;
        BotaoReenviar.Visibility = Visibility.Collapsed;
    }

    private void MostrarMensagem(System.Windows.Controls.TextBlock alvo, string texto, bool erro = false)
    {
        alvo.Text = texto;
        alvo.Foreground = (Brush)FindResource(erro ? "Erro" : "Sucesso");
        alvo.Visibility = Visibility.Visible;
    }

    /// <summary>O progresso chega das threads de rede; a tela só lê o último relatório.</summary>
    private sealed class ProgressoDireto(Action<ProgressoAtualizacao> acao) : IProgress<ProgressoAtualizacao>
    {
        public void Report(ProgressoAtualizacao valor) => acao(valor);
    }

    private IProgress<ProgressoAtualizacao> NovoProgresso()
        => new ProgressoDireto(p => { lock (_travaProgresso) _progresso = p; });

    private void IniciarProgresso(string texto)
    {
        // Drops the previous operation's report and speed samples, so the first redraw does not
        // show stale numbers.
        lock (_travaProgresso) _progresso = null;
        _amostras.Clear();
        MostrarEstado(texto);
        // Indeterminate until the first report arrives.
        Progresso.IsIndeterminate = true;
        Progresso.Visibility = Visibility.Visible;
        _relogio.Start();
    }

    private void PararProgresso()
    {
        _relogio.Stop();
        Progresso.IsIndeterminate = false;
        // Hidden, not Collapsed, so the layout keeps the bar's space.
        Progresso.Visibility = Visibility.Hidden;
    }

    /// <summary>Barra e textos pelo último relatório recebido; o texto longo é por arquivo e por etapa.</summary>
    private void DesenharProgresso()
    {
        ProgressoAtualizacao? p;
        // Copies the reference under the lock and draws from that copy.
        lock (_travaProgresso) p = _progresso;
        if (p is not { } progresso) return;

        // Fraction from 0 to 1; no total gives 0. Example: 30 MB of 120 MB gives 0.25, shown as
        // 25%.
        var percentual = progresso.BytesTotal > 0
            ? Math.Clamp(progresso.BytesFeitos / (double)progresso.BytesTotal, 0, 1) : 0;
        switch (progresso.Etapa)
        {
            case EtapaAtualizacao.Verificando:
                // Verification with no known total stays indeterminate.
                Progresso.IsIndeterminate = progresso.BytesTotal == 0;
                Progresso.Value = percentual;
                TextoEstado.Text = Textos.VerificandoPorcentagem(percentual * 100);
                break;
            case EtapaAtualizacao.Baixando:
                Progresso.IsIndeterminate = false;
                Progresso.Value = percentual;
                // The same fraction, times 100, goes into the install or update text chosen in
                // Aplicar.
                TextoEstado.Text = _instalandoDoZero ? Textos.InstalandoVersao(_versaoBaixando, percentual * 100) :Textos.AtualizandoPara(_versaoBaixando, percentual * 100);
                // The speed and remaining time come from Velocidade, which also adds a sample each
                // time this stage is drawn.
                MostrarDetalhe(Textos.DetalheDownloadArquivos(
                    progresso.ArquivosFeitos, progresso.ArquivosTotal,
                    progresso.BytesFeitos, progresso.BytesTotal,
                    Velocidade(progresso, out var restante), restante));
                break;
            case EtapaAtualizacao.AtualizandoLauncher:
                Progresso.IsIndeterminate = false;
                Progresso.Value = percentual;
                TextoEstado.Text = "Atualizando o launcher...";
                MostrarDetalhe(Textos.AtualizandoLauncherProgresso(
                    progresso.BytesFeitos, progresso.BytesTotal));
                break;
            case EtapaAtualizacao.MovendoPasta:
                Progresso.IsIndeterminate = false;
                Progresso.Value = percentual;
                TextoEstado.Text = "Movendo os arquivos do jogo...";
                // Moving the folder reuses the launcher progress detail text for bytes done out of
                // total.
                MostrarDetalhe(Textos.AtualizandoLauncherProgresso(
                    progresso.BytesFeitos, progresso.BytesTotal));
                break;
            case EtapaAtualizacao.Apagando:
                Progresso.IsIndeterminate = true;
                TextoEstado.Text = "Removendo arquivos antigos...";
                TextoDetalhe.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>Velocidade e tempo faltando pela média dos últimos cinco segundos, não pelo instante.</summary>
    private string Velocidade(ProgressoAtualizacao p, out string restante)
    {
        var agora = DateTime.UtcNow;
        // Adds the current point, then drops samples older than 5 s, always keeping at least one.
        _amostras.Enqueue((agora, p.BytesFeitos));
        while (_amostras.Count > 1 && agora - _amostras.Peek().Hora > TimeSpan.FromSeconds(5)) _amostras.Dequeue();

        var (hora, bytes) = _amostras.Peek();
        var segundos = (agora - hora).TotalSeconds;
        // Averages from the oldest kept sample. Example: 0 bytes at t=0 and 8,000,000 bytes at t=4
        // s gives 2,000,000 B/s. Less than 0.5 s of history gives 0.
        var bps = segundos > 0.5 ? Math.Max(0, (p.BytesFeitos - bytes) / segundos) : 0;
        // Remaining time only above 1 B/s. Example: 12,000,000 bytes left at 2,000,000 B/s gives 6
        // s; otherwise "--".
        restante = bps > 1
            ? Formatos.Tempo(TimeSpan.FromSeconds((p.BytesTotal - p.BytesFeitos) / bps))
            : "--";
        return Formatos.Velocidade(bps);
    }

    // -------------------------------------------------------------------
    // Configurações
    // -------------------------------------------------------------------

    private void AbrirConfig_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles the panel: open closes it, closed opens it.
        if (PainelConfig.Visibility == Visibility.Visible) { FecharConfig_Click(sender, e); return; }
        // The combo lists must exist before MostrarConfigJogo selects values in them.
        PreencherCombos();
        MostrarConfigJogo(_configJogo.Ler(_log));
        MensagemConfig.Text = "Valem na próxima vez que o jogo abrir.";
        MensagemConfig.Foreground = (Brush)FindResource("TextoSec");
        // The folder field and the launcher preferences are refreshed on every open, so they show
        // the current config.
        CampoPasta.Text = Pasta;
        CarregarPreferencias();
        MensagemPasta.Visibility = Visibility.Collapsed;
        PainelConfig.Visibility = Visibility.Visible;
    }

    private void FecharConfig_Click(object sender, RoutedEventArgs e) => PainelConfig.Visibility = Visibility.Collapsed;

    /// <summary>Alterna entre as abas Jogo e Launcher; as ações de salvar só aparecem na do jogo.</summary>
    private void Aba_Checked(object sender, RoutedEventArgs e)
    {
        if (ConteudoJogo == null) return;   // O XAML dispara antes de montar as páginas.
        var jogo = AbaJogo.IsChecked == true;
        ConteudoJogo.Visibility = jogo ? Visibility.Visible : Visibility.Collapsed;
        AcoesJogo.Visibility = jogo ? Visibility.Visible : Visibility.Collapsed;
        ConteudoLauncher.Visibility = jogo ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Listas pelo catálogo compartilhado; um valor salvo que falta na lista entra para não ser pisoteado.</summary>
    private void PreencherCombos()
    {
        // Built once. _mostrandoConfig is raised so selections made while the lists change do not
        // count as user edits.
        if (_combosPreenchidos) return;
        _combosPreenchidos = true;
        _mostrandoConfig = true;
        // Each item's Tag holds the raw value that Valor and Escolher compare; the text is only
        // for display.
        ComboIdioma.ItemsSource = ConfiguracaoJogo.Idiomas.Select(c => Item(Textos.NomeIdioma(c), c)).ToList();
        ComboQualidade.ItemsSource = ConfiguracaoJogo.Qualidades.Select(c => Item(Textos.NomeQualidade(c), c)).ToList();
        ComboUpscaling.ItemsSource = ConfiguracaoJogo.UpscalingsNoLauncher.Select(c => Item(Textos.NomeUpscaling(c), c)).ToList();
        ComboModoUpscaling.ItemsSource = ConfiguracaoJogo.ModosUpscaling.Select(c => Item(Textos.NomeModoUpscaling(c), c)).ToList();
        ComboAntiSerrilhado.ItemsSource = ConfiguracaoJogo.AntiSerrilhados.Select(c => Item(Textos.NomeAntiSerrilhado(c), c)).ToList();
        ComboSombras.ItemsSource = ConfiguracaoJogo.NiveisSombras.Select(c => Item(Textos.NomeSombras(c), c)).ToList();
        ComboTexturas.ItemsSource = ConfiguracaoJogo.NiveisTexturas.Select(c => Item(Textos.NomeTexturas(c), c)).ToList();
        ComboDistanciaVisao.ItemsSource = ConfiguracaoJogo.DistanciasVisao.Select(c => Item(Textos.NomeDistanciaVisao(c), c)).ToList();
        ComboModoTela.ItemsSource = ConfiguracaoJogo.ModosTela.Select(c => Item(Textos.NomeModoTela(c), c)).ToList();
        ComboFps.ItemsSource = ConfiguracaoJogo.LimitesFps.Select(f => Item(Textos.NomeFps(f), f)).ToList();
        // Resolutions come from the native size and the modes the monitor reports. The Tag is a
        // (width, height) tuple, which Escolher handles specially.
        ComboResolucao.ItemsSource = Resolucoes.ParaMonitor(_nativa.Largura, _nativa.Altura, MonitorWindows.Suportadas())
            .Select(r => Item($"{r.Item1} × {r.Item2}", r)).ToList();
        _mostrandoConfig = false;
    }

    /// <summary>Mudar a qualidade preenche as oito opções; a imagem final vem de ConfiguracaoJogo.Validada, nunca daqui.</summary>
    private void Qualidade_Mudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made by code and changes before the lists exist.
        if (_mostrandoConfig || !_combosPreenchidos) return;
        var qualidade = Valor(ComboQualidade, "auto");
        // Auto and Personalizada have no preset to apply, so the graphics options stay as they
        // are.
        if (qualidade == "auto" || qualidade == "personalizada") return;
        // The preset is applied on top of the values now on screen, then shown without marking the
        // quality as Personalizada.
        MostrarOpcoesGraficas(LerTelaConfig().ComPredefinicao(qualidade));
    }

    /// <summary>Qualquer mexida manual em uma das oito vira Personalizada (menos no proprio combo).</summary>
    private void OpcaoGrafica_Mudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Runs even for changes made by code, so the enabled state of dependent combos always
        // matches.
        AtualizarDependenciasGraficas();
        if (_mostrandoConfig || !_combosPreenchidos) return;
        if (Valor(ComboQualidade, "auto") == "personalizada") return;
        // Switched with _mostrandoConfig raised, so Qualidade_Mudou does not apply a preset over
        // the user's edit.
        _mostrandoConfig = true;
        try { Escolher(ComboQualidade, "personalizada"); }
        finally { _mostrandoConfig = false; }
    }

    private void MostrarOpcoesGraficas(ConfiguracaoJogo c)
    {
        // Guarda e restaura _mostrandoConfig: quem chama pode já tê-lo ligado.
        var atual = _mostrandoConfig;
        _mostrandoConfig = true;
        try
        {
            Escolher(ComboUpscaling, c.Upscaling);
            Escolher(ComboModoUpscaling, c.ModoUpscaling);
            Escolher(ComboAntiSerrilhado, c.AntiSerrilhado);
            Escolher(ComboSombras, c.Sombras);
            Escolher(ComboTexturas, c.Texturas);
            Escolher(ComboDistanciaVisao, c.DistanciaVisao);
        }
        finally { _mostrandoConfig = atual; }
        // Run after the values are set, because the enabled states depend on the upscaling chosen.
        AtualizarDependenciasGraficas();
    }

    private void AtualizarDependenciasGraficas()
    {
        // The XAML can fire SelectionChanged before these controls exist.
        if (ComboModoUpscaling == null || ComboAntiSerrilhado == null) return;
        var upscaling = Valor(ComboUpscaling, "desligado");
        // Upscaling mode applies only when upscaling is on; a temporal upscaler disables
        // anti-aliasing.
        ComboModoUpscaling.IsEnabled = upscaling != "desligado";
        ComboAntiSerrilhado.IsEnabled = !ConfiguracaoJogo.UpscalerTemporal(upscaling);
        ComboAntiSerrilhado.ToolTip = ComboAntiSerrilhado.IsEnabled
            ? "Tira o serrilhado das bordas. FXAA: leve, um pouco borrado. SMAA: nítido e leve. MSAA: o mais limpo, pesa mais a cada nível. TAA: suaviza tudo, pode borrar em movimento."
            : "Incluído no upscaling (temporal)";
    }

    private static System.Windows.Controls.ComboBoxItem Item(string texto, object valor)
        => new() { Content = texto, Tag = valor };

    /// <summary>Seleciona pelo valor; se não achar (ex.: resolução personalizada), entra na lista para não ser pisoteada.</summary>
    private static void Escolher(System.Windows.Controls.ComboBox combo, object valor)
    {
        // The cast relies on every combo being filled with a List of ComboBoxItem built by Item.
        var itens = (List<System.Windows.Controls.ComboBoxItem>)combo.ItemsSource;
        var item = itens.FirstOrDefault(i => Equals(i.Tag, valor));
        // Only a resolution missing from the list is added. A List does not notify the combo, so
        // ItemsSource is reset for the new item to appear.
        if (item == null && valor is ValueTuple<int, int> resolucao)
        {
            item = Item($"{resolucao.Item1} × {resolucao.Item2}", resolucao);
            itens.Add(item);
            combo.ItemsSource = null;
            combo.ItemsSource = itens;
        }
        // Any other value missing from the list selects the first item.
        combo.SelectedItem = item ?? itens.FirstOrDefault();
    }

    private static T Valor<T>(System.Windows.Controls.ComboBox combo, T padrao)
        => combo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: T t } ? t : padrao;

    private void MostrarConfigJogo(ConfiguracaoJogo c)
    {
        // Raised for the whole fill; MostrarOpcoesGraficas saves and restores it, so it is still
        // raised until the end.
        _mostrandoConfig = true;
        Escolher(ComboIdioma, c.Idioma);
        Escolher(ComboQualidade, c.Qualidade);
        MostrarOpcoesGraficas(c);
        Escolher(ComboModoTela, c.ModoTela);
        Escolher(ComboFps, c.LimiteFps);
        Escolher(ComboResolucao, (c.ResolucaoLargura, c.ResolucaoAltura));
        CaixaVsync.IsChecked = c.Vsync;
        CaixaDx11.IsChecked = c.CompatibilidadeDx11;
        SliderEscala.Value = c.EscalaInterface;
        SliderGeral.Value = c.VolumeGeral;
        SliderMusica.Value = c.VolumeMusica;
        SliderEfeitos.Value = c.VolumeEfeitos;
        _mostrandoConfig = false;
        // Updates the percentage labels directly, since they may not update when a slider value
        // stays the same.
        Slider_ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(0, 0));
    }

    private ConfiguracaoJogo LerTelaConfig()
    {
        // Missing selections fall back to the defaults, not to the saved file.
        var atual = _configJogo.Padrao;
        var (largura, altura) = Valor(ComboResolucao, (atual.ResolucaoLargura, atual.ResolucaoAltura));
        // Sliders are rounded to two decimals, so the file stores, for example, 0.75 instead of a
        // long fraction.
        return new ConfiguracaoJogo
        {
            Idioma = Valor(ComboIdioma, atual.Idioma),
            Qualidade = Valor(ComboQualidade, atual.Qualidade),
            Upscaling = Valor(ComboUpscaling, atual.Upscaling),
            ModoUpscaling = Valor(ComboModoUpscaling, atual.ModoUpscaling),
            AntiSerrilhado = Valor(ComboAntiSerrilhado, atual.AntiSerrilhado),
            Sombras = Valor(ComboSombras, atual.Sombras),
            Texturas = Valor(ComboTexturas, atual.Texturas),
            DistanciaVisao = Valor(ComboDistanciaVisao, atual.DistanciaVisao),
            ModoTela = Valor(ComboModoTela, atual.ModoTela),
            LimiteFps = Valor(ComboFps, atual.LimiteFps),
            ResolucaoLargura = largura,
            ResolucaoAltura = altura,
            Vsync = CaixaVsync.IsChecked == true,
            CompatibilidadeDx11 = CaixaDx11.IsChecked == true,
            EscalaInterface = Math.Round(SliderEscala.Value, 2),
            VolumeGeral = Math.Round(SliderGeral.Value, 2),
            VolumeMusica = Math.Round(SliderMusica.Value, 2),
            VolumeEfeitos = Math.Round(SliderEfeitos.Value, 2),
        };
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider events can arrive during InitializeComponent, before the labels exist.
        if (!IsInitialized) return;
        ValorEscala.Text = Porcentagem(SliderEscala.Value);
        ValorGeral.Text = Porcentagem(SliderGeral.Value);
        ValorMusica.Text = Porcentagem(SliderMusica.Value);
        ValorEfeitos.Text = Porcentagem(SliderEfeitos.Value);
    }

    /// <summary>
    /// Example: 0.8 gives "80%".
    /// </summary>
    private static string Porcentagem(double v) => $"{Math.Round(v * 100):0}%";

    private void SalvarConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The screen is redrawn from what Gravar returned, so it shows exactly what was
            // written.
            var gravada = _configJogo.Gravar(LerTelaConfig());
            MostrarConfigJogo(gravada);
            MostrarMensagem(MensagemConfig, "Configurações salvas.", erro: false);
            _log.Info("Configurações do jogo salvas.");
        }
        catch (Exception erro)
        {
            _log.Erro("config-jogo.json não foi salvo", erro);
            MostrarMensagem(MensagemConfig, "Aconteceu um erro inesperado. Os detalhes foram gravados no log do launcher.", erro: true);
        }
    }

    private void RestaurarPadrao_Click(object sender, RoutedEventArgs e)
    {
        // Only the screen changes; nothing is written until Salvar.
        MostrarConfigJogo(_configJogo.Padrao);
        MostrarMensagem(MensagemConfig, "Padrão restaurado. Clique em Salvar para gravar.", erro: false);
    }

    // -------------------------------------------------------------------
    // Pasta do jogo
    // -------------------------------------------------------------------

    private async void AlterarPasta_Click(object sender, RoutedEventArgs e)
    {
        // Folder changes are blocked while an operation runs or the game is open.
        if (_ocupado || _jogoAberto) return;
        var dialogo = new OpenFolderDialog { Title = "Escolha a pasta de instalação do jogo" };
        if (Directory.Exists(Pasta)) dialogo.InitialDirectory = Pasta;
        if (dialogo.ShowDialog(this) != true) return;

        // The chosen folder is adjusted first, then checked with the same rule the constructor
        // uses for the saved folder.
        var nova = PastaJogo.AjustarEscolha(dialogo.FolderName);
        var erro = PastaJogo.Avaliar(nova, _caminhos);
        if (erro != null) { MostrarMensagem(MensagemPasta, erro, erro: true); return; }
        MensagemPasta.Visibility = Visibility.Collapsed;
        // Choosing the same folder, compared after normalizing and ignoring case, changes nothing.
        if (string.Equals(CaminhoSeguro.NormalizarPasta(nova), CaminhoSeguro.NormalizarPasta(Pasta),
            StringComparison.OrdinalIgnoreCase)) return;

        // Com o jogo já instalado na pasta atual, a escolha é entre levar
        // os arquivos ou baixar de novo. Os botões querem dizer o que
        // dizem, por isso Cancelar desiste da troca inteira.
        var mover = false;
        // The move prompt appears only for a folder with the install marker and more than one
        // file; otherwise the new folder just gets a fresh download.
        if (PastaJogo.TemMarca(Pasta) && PastaJogo.ListarArquivos(Pasta).Count > 1)
        {
            var escolha = MessageBox.Show(this,
                "O jogo já está instalado na pasta atual.\n\n" +
                "Sim: mover os arquivos para a pasta nova.\n" +
                "Não: baixar o jogo de novo na pasta nova (a pasta atual fica como está).\n" +
                "Cancelar: não mudar nada.",
                "Mover a pasta do jogo", MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel);
            if (escolha == MessageBoxResult.Cancel) return;
            mover = escolha == MessageBoxResult.Yes;
        }
        if (mover)
        {
            // Moving is validated, and the running game checked, before the panel closes and
            // Executar starts.
            var erroMover = MovedorPastaJogo.Validar(Pasta, nova, _caminhos);
            if (erroMover != null) { MostrarMensagem(MensagemPasta, erroMover, erro: true); return; }
            if (IniciadorJogo.EstaAberto(Pasta, Executavel))
            {
                MostrarMensagem(MensagemPasta, "Feche o jogo antes de atualizar ou reparar os arquivos.", erro: true);
                return;
            }
        }

        PainelConfig.Visibility = Visibility.Collapsed;
        await Executar(async ct =>
        {
            if (mover)
            {
                IniciarProgresso("Movendo os arquivos do jogo...");
                BotaoCancelar.Visibility = Visibility.Visible;
                try
                {
                    // Move progress is stored under the lock with the MovendoPasta stage and drawn
                    // by the timer. Cancellation passes through to Executar.
                    await MovedorPastaJogo.Mover(Pasta, nova, _caminhos,
                        (feito, total) => { lock (_travaProgresso) _progresso = new ProgressoAtualizacao(
                            EtapaAtualizacao.MovendoPasta, feito, total, 0, 0); }, ct, null, _log, false);
                }
                catch (Exception erroMover) when (erroMover is not OperationCanceledException)
                {
                    _log.Erro("Mover a pasta do jogo falhou", erroMover);
                    MostrarEstado("Não foi possível mover a pasta. O jogo continua na pasta atual.", erro: true);
                    return;
                }
                finally
                {
                    BotaoCancelar.Visibility = Visibility.Collapsed;
                    PararProgresso();
                }
            }

            // The new folder is saved before verification, so it stays chosen even if the steps
            // below fail.
            _config.PastaJogo = nova;
            SalvarConfigLauncher();
            CampoPasta.Text = nova;
            _log.Info($"Pasta do jogo alterada para {nova} ({(mover ? "arquivos movidos" : "baixar de novo")}).");

            // A manifest is fetched only if none is loaded. Without one, the folder change stays
            // but nothing is verified.
            if (_manifesto == null && !await ObterManifesto(ct)) return;
            await Verificar(forcar: false, ct);
            if (mover && _verificacao?.Plano.EstaAtualizado == true) MostrarDetalhe("Pasta do jogo movida.");
            // Without a move, the game is downloaded into the new folder; after a move, only the
            // result is reported.
            if (!mover) await BaixarSeFaltar(ct);
        });
    }

    /// <summary>Mostra as preferências salvas sem disparar Preferencia_Mudou.</summary>
    private void CarregarPreferencias()
    {
        _carregandoPreferencias = true;
        PrefDesktop.IsChecked = _config.AtalhoAreaDeTrabalho;
        PrefMenu.IsChecked = _config.AtalhoMenuIniciar;
        PrefWindows.IsChecked = _config.IniciarComWindows;
        var combo = ComboAoAbrirJogo;
        // The action list is built once; each open only selects the saved value.
        if (combo.ItemsSource == null)
            combo.ItemsSource = Enum.GetValues<AcaoAoAbrirJogo>()
                .Select(a => Item(Textos.NomeAcaoAoAbrirJogo(a), a)).ToList();
        Escolher(ComboAoAbrirJogo, _config.AcaoAoAbrirJogo);
        _carregandoPreferencias = false;
    }

    private void AoAbrirJogo_Mudou(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores changes made by CarregarPreferencias and changes before the window loads; an
        // unreadable selection counts as VoltarMinimizado.
        if (_carregandoPreferencias || !IsLoaded) return;
        _config.AcaoAoAbrirJogo = Valor(ComboAoAbrirJogo, AcaoAoAbrirJogo.VoltarMinimizado);
        _log.Info("Ao abrir o jogo: " + _config.AcaoAoAbrirJogo + ".");
        SalvarConfigLauncher();
    }

    private void Preferencia_Mudou(object sender, RoutedEventArgs e)
    {
        // Ignora a carga inicial; só valem os cliques.
        if (_carregandoPreferencias || !IsLoaded) return;
        _config.AtalhoAreaDeTrabalho = PrefDesktop.IsChecked == true;
        _config.AtalhoMenuIniciar = PrefMenu.IsChecked == true;
        _config.IniciarComWindows = PrefWindows.IsChecked == true;
        // The installer applies the checkbox choices (shortcuts, startup with the system) for the
        // current executable; then the config is saved.
        _instalador.AplicarPreferencias(_config, App.ExeAtual);
        SalvarConfigLauncher();
    }

    // -------------------------------------------------------------------
    // Desinstalar
    // -------------------------------------------------------------------

    private async void Desinstalar_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while busy or while the game runs, whether launched here or some other way.
        if (_ocupado || _jogoAberto) return;
        if (IniciadorJogo.EstaAberto(Pasta, Executavel))
        {
            MostrarMensagem(MensagemPasta, "Feche o jogo antes de atualizar ou reparar os arquivos.", erro: true);
            return;
        }

        var confirmar = MessageBox.Show(this,
            "Isso apaga o jogo, os atalhos, a abertura com o Windows e os arquivos do launcher deste " +
            "computador.\n\nSua conta não é apagada. Deseja continuar?",
            "Desinstalar o Draledor", MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmar != MessageBoxResult.Yes) return;

        _log.Info("Desinstalando.");
        // Sessão logada: encerra no servidor antes de apagar a cópia local.
        if (_sessao is { } sessao) await EncerrarSessaoNoServidor(sessao);
        // Server polling stops before files are removed.
        _monitor.Dispose();

        // Outside a published build, no executable is passed to the installer.
        var exe = App.EhPublicado ? App.ExeAtual : null;
        var removerLauncher = _instalador.Desinstalar(_config, exe);
        // Set before closing, so AoFechar skips saving the config and checks stop.
        _desinstalado = true;
        _log.Desligado = true;   // os arquivos somem agora.

        // The data folder is removed after the process exits, and only if the installer said to
        // remove the launcher.
        if (removerLauncher) IntegracaoWindows.RemoverDepoisDeFechar(_caminhos.PastaDados);
        MessageBox.Show(this, "O Draledor foi desinstalado deste computador.",
            "DranoDex", MessageBoxButton.OK, MessageBoxImage.Information);
        Application.Current.Shutdown();
    }

    private void AbrirPasta_Click(object sender, RoutedEventArgs e)
    {
        // A missing folder does nothing, with no message.
        if (!Directory.Exists(Pasta)) return;
        try
        {
            var info = new ProcessStartInfo("explorer.exe");
            // ArgumentList passes the path as a single argument, so spaces in it are not split.
            info.ArgumentList.Add(Pasta);
            Process.Start(info)?.Dispose();
        }
        catch (Exception erro) { _log.Aviso("Não foi possível abrir a pasta: " + erro.Message); }
    }

    private void AbrirLog_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(_caminhos.Log)) return;
        try
        {
            // UseShellExecute abre o log no programa associado.
            var info = new ProcessStartInfo(_caminhos.Log) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
        catch (Exception erro) { _log.Aviso("Não foi possível abrir o log: " + erro.Message); }
    }
}
