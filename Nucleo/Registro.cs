namespace DranoDex.Nucleo;

/// <summary>Log do launcher: só acrescenta linhas com hora e nível. Falha ao gravar nunca lança.</summary>
public sealed class Registro(string caminho)
{
    private readonly object _trava = new();

    /// <summary>Ligado depois da desinstalação: nada mais recria a pasta apagada.</summary>
    public bool Desligado { get; set; }

    public void Info(string texto) => Gravar("INFO", texto);
    public void Aviso(string texto) => Gravar("AVISO", texto);
    public void Erro(string texto) => Gravar("ERRO", texto);
    public void Erro(string texto, Exception erro) => Gravar("ERRO", texto + ": " + Descrever(erro));

    /// <summary>Uma linha: tipo e mensagem, e a exceção interna também.</summary>
    public static string Descrever(Exception erro)
    {
        var texto = $"{erro.GetType().Name}: {erro.Message}";
        return erro.InnerException is { } interna ? texto + " -> " + Descrever(interna) : texto;
    }

    private void Gravar(string nivel, string texto)
    {
        if (Desligado) return;
        try
        {
            lock (_trava)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
                File.AppendAllText(caminho, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {texto}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
