using System.Text.Json;

namespace DranoDex.Nucleo;

/// <summary>O config-jogo.json; largura e altura são a resolução nativa do monitor.</summary>
public sealed class ArquivoConfigJogo(string caminho, int largura, int altura)
{
    private static readonly JsonSerializerOptions Opcoes = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>As configurações padrão na resolução nativa.</summary>
    public ConfiguracaoJogo Padrao => new ConfiguracaoJogo().Validada(largura, altura);

    /// <summary>O arquivo validado; ausente dá o padrão, quebrado também, com um aviso no log.</summary>
    public ConfiguracaoJogo Ler(Registro log)
    {
        if (!File.Exists(caminho)) return Padrao;
        try
        {
            return (JsonSerializer.Deserialize<ConfiguracaoJogo>(File.ReadAllText(caminho), Opcoes) ?? new()).Validada(largura, altura);
        }
        catch (Exception erro) when (erro is JsonException or IOException or UnauthorizedAccessException)
        {
            log.Aviso("config-jogo.json ilegível; usando o padrão: " + Registro.Descrever(erro));
            return Padrao;
        }
    }

    /// <summary>Grava a cópia validada e a devolve; lança se não conseguir gravar.</summary>
    public ConfiguracaoJogo Gravar(ConfiguracaoJogo c)
    {
        var validada = c.Validada(largura, altura);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
        File.WriteAllText(caminho, JsonSerializer.Serialize(validada, Opcoes));
        return validada;
    }
}
