using System.ComponentModel;

namespace DranoDex.Nucleo;

/// <summary>Um servidor na lista da janela, com o estado da última leitura do monitor.</summary>
public sealed class ItemServidor(ServidorJogo s) : INotifyPropertyChanged
{
    public string Id => s.Id;
    public string Nome => s.Nome;
    public string Estado { get; private set; } = "Verificando...";
    /// <summary>True até uma leitura dizer offline ou outro protocolo.</summary>
    public bool PodeJogar { get; private set; } = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Atualizar(LeituraServidor l)
    {
        var estado = !l.Online ? "Offline"
            : !l.ProtocoloCompativel ? "Versão diferente"
            : l.LatenciaMs is { } ms ? $"Online · {ms} ms" : "Online";
        if (estado != Estado)
        {
            Estado = estado;
            PropertyChanged?.Invoke(this, new(nameof(Estado)));
        }
        var pode = l.Online && l.ProtocoloCompativel;
        if (pode != PodeJogar)
        {
            PodeJogar = pode;
            PropertyChanged?.Invoke(this, new(nameof(PodeJogar)));
        }
    }
}
