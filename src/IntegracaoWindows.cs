using System.Diagnostics;
using Microsoft.Win32;
using DranoDex.Nucleo;

namespace DranoDex;

/// <summary>O que só existe no Windows: atalhos, início automático, navegador e a limpeza depois de fechar.</summary>
public static class IntegracaoWindows
{
    private const string ChaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static Instalador NovoInstalador() => new(App.Caminhos, App.Log, new AtalhosWindows());

    /// <summary>Abre o endereço no navegador padrão.</summary>
    public static void AbrirLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception erro) { App.Log.Aviso($"Não foi possível abrir {url}: " + Registro.Descrever(erro)); }
    }

    /// <summary>Um comando oculto espera este processo terminar e então apaga a pasta.</summary>
    public static void RemoverDepoisDeFechar(string pasta)
    {
        var comando = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
                      $"Remove-Item -LiteralPath '{pasta.Replace("'", "''")}' -Recurse -Force";
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true,
            // Windows keeps a process's current folder, so it must not be the one being removed.
            WorkingDirectory = Path.GetTempPath() };
        foreach (var argumento in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", comando })
            info.ArgumentList.Add(argumento);
        try { Process.Start(info)?.Dispose(); }
        catch (Exception erro) { App.Log.Aviso("A pasta do launcher não será apagada: " + Registro.Descrever(erro)); }
    }

    /// <summary>Atalhos .lnk na área de trabalho e no menu Iniciar, e o valor Run com --minimizado.</summary>
    private sealed class AtalhosWindows : IAtalhosSistema
    {
        public void AtalhoAreaDeTrabalho(string exe, bool criar) =>
            Atalho(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, criar);

        public void AtalhoMenuIniciar(string exe, bool criar) =>
            Atalho(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe, criar);

        public void IniciarComWindows(string exe, bool ligar)
        {
            using var chave = Registry.CurrentUser.CreateSubKey(ChaveRun);
            if (ligar) chave.SetValue("DranoDex", $"\"{exe}\" --minimizado");
            else chave.DeleteValue("DranoDex", throwOnMissingValue: false);
        }

        private static void Atalho(string pasta, string exe, bool criar)
        {
            var lnk = Path.Combine(pasta, "Draledor.lnk");
            if (!criar) { File.Delete(lnk); return; }
            var tipo = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("WScript.Shell");
            dynamic shell = Activator.CreateInstance(tipo)!;
            dynamic atalho = shell.CreateShortcut(lnk);
            atalho.TargetPath = exe;
            atalho.WorkingDirectory = Path.GetDirectoryName(exe);
            atalho.Description = "Draledor";
            atalho.Save();
        }
    }
}
