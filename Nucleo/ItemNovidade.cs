using System.Globalization;

namespace DranoDex.Nucleo;

/// <summary>Um card de novidades como a janela mostra.</summary>
public sealed class ItemNovidade(Novidade n)
{
    public string Titulo => n.Titulo;
    /// <summary>dd/MM/yyyy no fuso do computador, com "Em breve" quando for o caso.</summary>
    public string Data { get; } = n.Data.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + (n.EmBreve ? " · Em breve" : "");
    public string Resumo => n.Resumo;
    public string? Url => n.Url;
}
