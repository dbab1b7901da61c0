namespace DranoDex.Nucleo;

/// <summary>Espaço previsto e livre no disco; um tamanho desconhecido sempre cabe.</summary>
public sealed record Espaco(long? Necessario, long? Livre, bool Cabe);

/// <summary>Instala, aplica as preferências do sistema e desinstala.</summary>
public sealed class Instalador(CaminhosLauncher caminhos, Registro log, IAtalhosSistema sistema)
{
    /// <summary>Bytes dos arquivos da lista que faltam na pasta ou têm outro tamanho.</summary>
    public static long BytesQueFaltam(Manifesto manifesto, string pasta) =>
        manifesto.Arquivos.Where(a =>
        {
            var info = new FileInfo(CaminhoSeguro.ResolverDentro(pasta, a.Caminho));
            return !info.Exists || info.Length != a.Tamanho;
        }).Sum(a => a.Tamanho);

    /// <summary>Livre é o do disco que vai guardar a pasta (pela pasta acima mais próxima que existe).</summary>
    public Espaco CalcularEspaco(string pasta, long? necessario)
    {
        var livre = Livre(pasta);
        return new Espaco(necessario, livre, necessario is not { } n || livre is not { } l || n <= l);
    }

    /// <summary>O problema das escolhas, em português, ou null: pasta, termos, espaço.</summary>
    public string? Validar(EscolhasInstalacao escolhas, long? necessario)
    {
        if (PastaJogo.Avaliar(escolhas.PastaJogo, caminhos) is { } problema) return problema;
        if (!escolhas.AceitouTermos) return "Aceite os termos de uso e a política de privacidade para instalar.";
        if (!CalcularEspaco(escolhas.PastaJogo, necessario).Cabe) return "Não há espaço livre suficiente nesse disco. Escolha outra pasta.";
        return null;
    }

    /// <summary>Instala e devolve o launcher que deve rodar; lança InvalidOperationException com o problema das escolhas.</summary>
    public string Instalar(EscolhasInstalacao escolhas, string exeAtual, bool ehPublicado, ArquivoConfigJogo configJogo, long? necessario)
    {
        if (Validar(escolhas, necessario) is { } problema) throw new InvalidOperationException(problema);
        var pasta = CaminhoSeguro.NormalizarPasta(escolhas.PastaJogo);
        PastaJogo.Marcar(pasta);

        var exe = exeAtual;
        if (ehPublicado)
        {
            exe = Path.Combine(caminhos.PastaDados, Path.GetFileName(exeAtual));
            if (!string.Equals(Path.GetFullPath(exeAtual), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(caminhos.PastaDados);
                File.Copy(exeAtual, exe, overwrite: true);
            }
        }

        configJogo.Gravar(configJogo.Ler(log) with { Idioma = escolhas.Idioma });
        var config = ConfiguracaoLauncher.Carregar(caminhos, log);
        config.PastaJogo = pasta;
        config.AtalhoAreaDeTrabalho = escolhas.AtalhoAreaDeTrabalho;
        config.AtalhoMenuIniciar = escolhas.AtalhoMenuIniciar;
        config.IniciarComWindows = escolhas.IniciarComWindows;
        config.Salvar(caminhos);
        AplicarPreferencias(config, exe);
        log.Info($"Instalado: jogo em {pasta}, launcher em {exe}.");
        return exe;
    }

    /// <summary>Cria ou remove cada atalho e o início com o Windows; a falha de um não impede os outros.</summary>
    public void AplicarPreferencias(ConfiguracaoLauncher config, string exe) =>
        Aplicar(exe, config.AtalhoAreaDeTrabalho, config.AtalhoMenuIniciar, config.IniciarComWindows);

    /// <summary>Tira atalhos e início automático e apaga a pasta do jogo se ela tem a marca; true quando o launcher publicado também sai depois de fechar.</summary>
    public bool Desinstalar(ConfiguracaoLauncher config, string? exe)
    {
        Aplicar(exe ?? "", false, false, false);
        var pasta = config.PastaJogo;
        if (PastaJogo.TemMarca(pasta))
        {
            try
            {
                Directory.Delete(pasta, true);
                log.Info("Pasta do jogo apagada: " + pasta);
            }
            catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
            {
                log.Erro("Pasta do jogo não foi apagada: " + pasta, erro);
            }
        }
        else log.Aviso("Pasta do jogo sem a marca do launcher; não foi apagada: " + pasta);
        log.Info("Desinstalado" + (exe != null ? "; o launcher sai ao fechar." : "."));
        return exe != null;
    }

    private void Aplicar(string exe, bool areaDeTrabalho, bool menuIniciar, bool iniciarComWindows)
    {
        Tentar("Atalho na área de trabalho", () => sistema.AtalhoAreaDeTrabalho(exe, areaDeTrabalho));
        Tentar("Atalho no menu Iniciar", () => sistema.AtalhoMenuIniciar(exe, menuIniciar));
        Tentar("Início com o Windows", () => sistema.IniciarComWindows(exe, iniciarComWindows));
    }

    private void Tentar(string nome, Action acao)
    {
        // Shell and registry calls fail in many ways (COM, access); each is logged and the rest go on.
        try { acao(); }
        catch (Exception erro) { log.Erro(nome + " não foi aplicado", erro); }
    }

    /// <summary>Bytes livres no disco da pasta (pela pasta acima mais próxima que existe), ou null.</summary>
    internal static long? Livre(string pasta)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(pasta));
            while (dir is { Exists: false }) dir = dir.Parent;
            return dir == null ? null : new DriveInfo(dir.FullName).AvailableFreeSpace;
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
