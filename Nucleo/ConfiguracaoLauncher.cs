/*
 * Holds the launcher's preferences and stores them as indented JSON, with enums written by name.
 * Carregar returns defaults when the file is missing or unreadable, logs a warning in the
 * unreadable case, and then fills a blank game folder with the default path. Salvar makes sure the
 * data folder exists, then writes the whole object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DranoDex.Nucleo;

/// <summary>O que fazer com o launcher quando o jogo abre.</summary>
public enum AcaoAoAbrirJogo { VoltarMinimizado, FecharDepois }

/// <summary>Preferências do launcher (launcher.json).</summary>
public sealed class ConfiguracaoLauncher
{
    /// <summary>
    /// These options are shared so that Carregar and Salvar agree on the format: AcaoAoAbrirJogo is
    /// saved as its name, not as a number.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string PastaJogo { get; set; } = "";
    public string? Email { get; set; }
    public bool LembrarEmail { get; set; } = true;
    public bool LembrarDeMim { get; set; }
    public string? ServidorId { get; set; }
    public AcaoAoAbrirJogo AcaoAoAbrirJogo { get; set; }
    public bool AtalhoAreaDeTrabalho { get; set; } = true;
    public bool AtalhoMenuIniciar { get; set; } = true;
    public bool IniciarComWindows { get; set; }
    /// <summary>Endereço base do servidor; null é o de produção.</summary>
    public string? UrlServidor { get; set; }

    /// <summary>Arquivo ausente dá o padrão; quebrado também, com um aviso no log.</summary>
    public static ConfiguracaoLauncher Carregar(CaminhosLauncher caminhos, Registro log)
    {
        ConfiguracaoLauncher? config = null;
        if (File.Exists(caminhos.Configuracao))
        {
            // Deserialize gives null for a JSON null literal, so config can still be null here.
            // The ??= below covers that case.
            try { config = JsonSerializer.Deserialize<ConfiguracaoLauncher>(File.ReadAllText(caminhos.Configuracao), Opcoes); }
            catch (Exception erro) when (erro is JsonException or IOException or UnauthorizedAccessException)
            {
                log.Aviso("launcher.json ilegível; usando o padrão: " + Registro.Descrever(erro));
            }
        }
        config ??= new ConfiguracaoLauncher();
        // This applies both to new defaults and to a loaded file whose PastaJogo is blank. Callers
        // never get an empty game folder.
        if (string.IsNullOrWhiteSpace(config.PastaJogo)) config.PastaJogo = caminhos.PastaJogoPadrao;
        return config;
    }

    public void Salvar(CaminhosLauncher caminhos)
    {
        // CreateDirectory does nothing if the folder already exists. It is needed before the first
        // save.
        Directory.CreateDirectory(caminhos.PastaDados);
        File.WriteAllText(caminhos.Configuracao, JsonSerializer.Serialize(this, Opcoes));
    }
}
