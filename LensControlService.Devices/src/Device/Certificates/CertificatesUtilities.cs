/*
 * Reports whether a password opens a PKCS#12 blob: a successful load means it is correct, and a
 * CryptographicException means it is not.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LensControlService.Devices.Device.Certificates
{
    /// <summary>
    /// Checks a PKCS#12 (PFX) certificate's password by opening it.
    /// </summary>
    internal sealed class CertificatesUtilities : ICertificatesUtilities
    {
        public bool IsEncryptedCertPasswordCorrect(byte[] certBody, string password)
        {
            try
            {
                // The loaded certificate serves only as the test and is disposed at once; nothing
                // from it is kept.
                using var certificate = X509CertificateLoader.LoadPkcs12(certBody, password);
                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
