using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using DranoDex.Nucleo;

namespace DranoDex;

/// <summary>Ícone na bandeja e balão de aviso; clicar no ícone traz a janela de volta.</summary>
public sealed class NotificacaoWindows(Window janela) : IDisposable
{
    private NotifyIcon? _icone;

    public void Mostrar(string titulo, string texto) => Icone("DranoDex")?.ShowBalloonTip(5000, titulo, texto, ToolTipIcon.Info);

    /// <summary>False onde não há bandeja: quem chama minimiza em vez de esconder.</summary>
    public bool MostrarIcone(string dica) => Icone(dica) != null;

    public void Remover()
    {
        if (_icone == null) return;
        _icone.Visible = false;
        _icone.Dispose();
        _icone = null;
    }

    public void Dispose() => Remover();

    private NotifyIcon? Icone(string dica)
    {
        if (_icone != null) { _icone.Text = dica; return _icone; }
        try
        {
            var icone = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(App.ExeAtual) ?? SystemIcons.Application, Text = dica, Visible = true };
            icone.Click += (_, _) => App.TrazerParaFrente(janela);
            icone.BalloonTipClicked += (_, _) => App.TrazerParaFrente(janela);
            return _icone = icone;
        }
        catch (Exception erro)
        {
            App.Log.Aviso("Ícone da bandeja indisponível: " + Registro.Descrever(erro));
            return null;
        }
    }
}
