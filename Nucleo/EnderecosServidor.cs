namespace DranoDex.Nucleo;

/// <summary>Endereços do site e da API, a partir de UrlServidor (ou do de produção).</summary>
public sealed class EnderecosServidor
{
    public const string Producao = "https://www.draledor.com/";

    private EnderecosServidor(Uri baseUri) => Base = baseUri;

    public Uri Base { get; }
    public Uri Site => Base;
    public Uri Termos => new(Base, "termos");
    public Uri Privacidade => new(Base, "privacidade");
    public Uri Manifesto => new(Base, "api/manifesto");
    public Uri Novidades => new(Base, "api/novidades");
    public Uri Servidores => new(Base, "api/servidores");
    public Uri Entrar => new(Base, "api/entrar");
    public Uri EntrarSessao => new(Base, "api/entrar/sessao");
    public Uri Sair => new(Base, "api/sair");
    public Uri Contas => new(Base, "api/contas");
    public Uri Reenviar => new(Base, "api/contas/reenviar");
    public Uri Launcher => new(Base, "api/launcher");
    public Uri LauncherArquivo => new(Base, "api/launcher/arquivo");

    /// <summary>Um arquivo de uma versão do jogo; cada parte do caminho vai escapada.</summary>
    public Uri Arquivo(string versao, string caminho) => new(Base,
        $"api/arquivos/{Uri.EscapeDataString(versao)}/" + string.Join('/', caminho.Split('/').Select(Uri.EscapeDataString)));

    /// <summary>UrlServidor inválido vai para o log, e vale o de produção.</summary>
    public static EnderecosServidor De(ConfiguracaoLauncher config, Registro log)
    {
        var url = config.UrlServidor;
        if (string.IsNullOrWhiteSpace(url)) return new(new Uri(Producao));
        if (!url.EndsWith('/')) url += "/";
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return new(uri);
        log.Aviso($"UrlServidor inválido ({config.UrlServidor}); usando o de produção.");
        return new(new Uri(Producao));
    }
}
