/*
 * Contract for string encryption and decryption that exposes a public key as two strings;
 * encryption can optionally take a caller-supplied RSA key.
 */
using System.Security.Cryptography;

namespace LensControlService.Interfaces.Encryption
{
    public interface IEncryptionService
    {
        string PublicKey { get; }

        string PublicKeyPem { get; }

        string HybridEncryptString(string data, RSA rsaOutgoing = null);

        string DecryptString(string hybridEncryptedString);
    }
}
