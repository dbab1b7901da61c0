namespace DranoDex.Nucleo;

/// <summary>Um servidor do jogo, como a API lista.</summary>
public sealed record ServidorJogo(string Id, string Nome, string Endereco, int Porta, int Protocolo);

/// <summary>Um card de novidades.</summary>
public sealed record Novidade(string Tipo, bool Fixado, bool EmBreve, string Titulo, DateTimeOffset Data, string Resumo, string? Url);

/// <summary>Sessão longa que lembra este computador.</summary>
public sealed record SessaoSalva(string Email, string Token, DateTimeOffset Expira);

/// <summary>Protege o arquivo da sessão (DPAPI no Windows).</summary>
public interface IProtetorSessao
{
    byte[] Proteger(byte[] dados);
    byte[] Desproteger(byte[] dados);
}
