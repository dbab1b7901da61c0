using System.Security.Cryptography;
using System.Text.Json;

namespace DranoDex.Nucleo;

/// <summary>A sessão longa salva neste computador, gravada protegida (DPAPI no Windows).</summary>
public sealed class ArquivoSessao(string caminho, IProtetorSessao protetor, Registro log)
{
    /// <summary>A sessão salva, ou null: sem arquivo, ilegível ou vencida (nesses dois casos o arquivo é apagado).</summary>
    public SessaoSalva? Ler(DateTimeOffset agora)
    {
        if (!File.Exists(caminho)) return null;
        SessaoSalva? sessao;
        try { sessao = JsonSerializer.Deserialize<SessaoSalva>(protetor.Desproteger(File.ReadAllBytes(caminho)), JsonSerializerOptions.Web); }
        catch (Exception erro) when (erro is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            log.Aviso("Sessão salva ilegível; apagada: " + Registro.Descrever(erro));
            return Descartar();
        }
        if (sessao is { Email: not null, Token: not null } && sessao.Expira > agora) return sessao;
        log.Info("Sessão salva vencida; apagada.");
        return Descartar();
    }

    // Ler runs while the main window is built, so a file that can't be deleted must not throw.
    private SessaoSalva? Descartar()
    {
        try { Apagar(); }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            log.Aviso("Sessão salva não foi apagada: " + Registro.Descrever(erro));
        }
        return null;
    }

    /// <summary>Grava a sessão protegida; lança se não der.</summary>
    public void Salvar(SessaoSalva sessao)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho))!);
        File.WriteAllBytes(caminho, protetor.Proteger(JsonSerializer.SerializeToUtf8Bytes(sessao, JsonSerializerOptions.Web)));
    }

    /// <summary>Apaga o arquivo; sem arquivo (ou sem a pasta), nada acontece.</summary>
    public void Apagar()
    {
        if (File.Exists(caminho)) File.Delete(caminho);
    }
}
