using System.Diagnostics;

namespace DranoDex.Nucleo;

/// <summary>Abre o jogo e diz se ele está aberto.</summary>
public static class IniciadorJogo
{
    /// <summary>Há um processo desse executável rodando a partir dessa pasta (nome inválido: não).</summary>
    public static bool EstaAberto(string pasta, string exe)
    {
        string caminho;
        try { caminho = CaminhoSeguro.ResolverDentro(pasta, exe); }
        catch (Exception erro) when (erro is ArgumentException or IOException or NotSupportedException) { return false; }
        // Windows names processes without ".exe"; Linux keeps the whole file name.
        var nomes = new[] { Path.GetFileName(caminho), Path.GetFileNameWithoutExtension(caminho) };
        var aberto = false;
        foreach (var processo in Process.GetProcesses())
        {
            using (processo)
            {
                try
                {
                    aberto |= nomes.Contains(processo.ProcessName, StringComparer.OrdinalIgnoreCase)
                        && string.Equals(processo.MainModule?.FileName, caminho, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception) { }   // ended meanwhile, or belongs to someone else
            }
        }
        return aberto;
    }

    /// <summary>Abre o executável da pasta com ticket, servidor e porta (e -dx11), com a pasta como diretório de trabalho.</summary>
    public static Process Abrir(string pasta, string exe, string ticket, string servidor, int porta, bool dx11)
    {
        var info = new ProcessStartInfo(CaminhoSeguro.ResolverDentro(pasta, exe))
        {
            UseShellExecute = false,
            WorkingDirectory = pasta,
            ArgumentList = { "--ticket", ticket, "--servidor", servidor, "--porta", porta.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        };
        if (dx11) info.ArgumentList.Add("-dx11");
        return Process.Start(info) ?? throw new InvalidOperationException("O jogo não abriu.");
    }
}
