using System.Security.Cryptography;
using DranoDex.Nucleo;

namespace DranoDex;

/// <summary>Protege o arquivo da sessão com a DPAPI, só para o usuário atual.</summary>
public sealed class ProtetorDpapi : IProtetorSessao
{
    public byte[] Proteger(byte[] dados) => ProtectedData.Protect(dados, null, DataProtectionScope.CurrentUser);
    public byte[] Desproteger(byte[] dados) => ProtectedData.Unprotect(dados, null, DataProtectionScope.CurrentUser);
}
