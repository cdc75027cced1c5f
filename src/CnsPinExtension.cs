/*
 * Supplies a smart card PIN to the provider that holds a certificate's RSA private key, so that
 * later private-key operations can use it. The single extension method chooses its path from the
 * runtime type of the key object. A CNG key gets the PIN as a key property. A legacy CSP key gets
 * it through a provider handle, which is then stored on the certificate context. A missing private
 * key or any other key type raises an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

public static class CnsPinExtension
{
    /// <summary>
    /// dwParam values for CryptSetProvParam; the two PIN ids target the key-exchange and signature
    /// PINs of the same container.
    /// </summary>
    private const uint PP_KEYEXCHANGE_PIN = 0x00000020;
    private const uint PP_SIGNATURE_PIN = 0x00000021;
    /// <summary>
    /// Passed to CryptAcquireContext so that opening the container never shows provider UI.
    /// </summary>
    private const uint CRYPT_SILENT = 0x00000040;
    private const uint CERT_KEY_PROV_HANDLE_PROP_ID = 1;
    private const string NCRYPT_PIN_PROPERTY = "SmartCardPin";

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

    public static void InjectPin(this X509Certificate2 cert, string pin)
    {
        if (cert == null) throw new ArgumentNullException("cert");
        if (string.IsNullOrEmpty(pin)) throw new ArgumentException("Il PIN non può essere vuoto", "pin");

        using (AsymmetricAlgorithm rsa = cert.GetRSAPrivateKey())
        {
            if (rsa == null) throw new CryptographicException("Impossibile accedere alla chiave privata della CNS.");

            RSACng rsaCng = rsa as RSACng;
            if (rsaCng != null)
            {
                // The CNG property is a UTF-16 string with its terminator, so "1234" becomes 10
                // bytes: four two-byte characters plus a two-byte zero.
                byte[] pinBytes = Encoding.Unicode.GetBytes(pin + "\0");
                CngProperty prop = new CngProperty(NCRYPT_PIN_PROPERTY, pinBytes, CngPropertyOptions.None);
                rsaCng.Key.SetProperty(prop);
                return;
            }

            RSACryptoServiceProvider rsaCsp = rsa as RSACryptoServiceProvider;
            if (rsaCsp != null)
            {
                IntPtr hProv = IntPtr.Zero;
                // The CSP path uses single-byte ASCII with one zero byte, so "1234" becomes 5
                // bytes; Encoding.ASCII turns any non-ASCII character into '?'.
                byte[] pinBytes = Encoding.ASCII.GetBytes(pin + "\0");

                bool acquired = CryptAcquireContext(ref hProv, rsaCsp.CspKeyContainerInfo.KeyContainerName, rsaCsp.CspKeyContainerInfo.ProviderName, (uint)rsaCsp.CspKeyContainerInfo.ProviderType, CRYPT_SILENT);
                if (!acquired) throw new CryptographicException("Impossibile acquisire il contesto crittografico della Smart Card.");

                bool setExch = CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, pinBytes, 0);
                bool setSign = CryptSetProvParam(hProv, PP_SIGNATURE_PIN, pinBytes, 0);
                // Fails only when both calls fail, so a card that accepts just one of the two PIN
                // kinds still continues.
                if (!setExch && !setSign) throw new CryptographicException("Impossibile iniettare il PIN nel modulo CSP legacy.");

                // Stores the provider handle on which the PIN was set as a property of this
                // certificate's context, so the context carries that handle.
                bool setCert = CertSetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_HANDLE_PROP_ID, 0, hProv);
                if (!setCert) throw new CryptographicException("Impossibile associare il canale crittografico al certificato.");
                return;
            }

            throw new NotSupportedException("Tipo di fornitore di chiavi (CSP/KSP) della CNS non supportato.");
        }
    }
}
