// Stand-in for the launcher's backend (sign-in service and game server), NOT the real one:
// the shapes of its data file, requests and answers, and the accounts it keeps in memory.
using System.Security.Cryptography;

record Dados(List<Novidade> Novidades, List<Servidor> Servidores);
record Novidade(string Tipo, bool Fixado, bool EmBreve, string Titulo, DateTimeOffset Data, string Resumo, string? Url);
record Servidor(string Id, string Nome, string Endereco, int Porta, int Protocolo);
record Arquivo(string Caminho, long Tamanho, string Sha256);
record Manifesto(string Versao, string Executavel, int Protocolo, List<Arquivo> Arquivos);
record Sessao(string Email, string Token, DateTimeOffset Expira);

/// <summary>Qualquer corpo de POST da API; cada rota lê os campos que tem.</summary>
record Pedido(string? Email, string? Senha, bool Termos, bool Idade, string? Servidor, int Protocolo, bool Lembrar, string? Token);

/// <summary>Uma conta: a senha só como hash PBKDF2 com sal; não verificada até o link ser aberto.</summary>
sealed class Conta(string email, byte[] sal, byte[] hash)
{
    public string Email { get; } = email;
    public string Codigo { get; } = RandomNumberGenerator.GetHexString(32, true);
    public bool Verificada { get; set; }

    public static Conta Nova(string email, string senha)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        return new(email, sal, Hash(senha, sal));
    }

    public bool Confere(string? senha) => senha is not null && CryptographicOperations.FixedTimeEquals(hash, Hash(senha, sal));

    private static byte[] Hash(string senha, byte[] sal) => Rfc2898DeriveBytes.Pbkdf2(senha, sal, 100_000, HashAlgorithmName.SHA256, 32);
}
