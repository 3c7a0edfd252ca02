/*
 * Declares a check of whether a password fits encrypted certificate bytes.
 */
namespace LensControlService.Devices.Device.Certificates
{
    public interface ICertificatesUtilities
    {
        /// <summary>
        /// Takes the raw certificate body, not a file path.
        /// </summary>
        bool IsEncryptedCertPasswordCorrect(byte[] certBody, string password);
    }
}
