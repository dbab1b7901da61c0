namespace DranoDex.Nucleo;

/// <summary>O lado do sistema (Windows) dos atalhos e do início automático, pedido pelo Instalador.</summary>
public interface IAtalhosSistema
{
    void AtalhoAreaDeTrabalho(string exe, bool criar);
    void AtalhoMenuIniciar(string exe, bool criar);
    void IniciarComWindows(string exe, bool ligar);
}
