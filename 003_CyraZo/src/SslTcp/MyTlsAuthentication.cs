/*
 * Checks a TLS server's certificate chain for a BouncyCastle client by passing the DER-encoded
 * certificates to the .NET X509Chain builder, and offers no client certificate. Throwing a fatal
 * alert from NotifyServerCertificate aborts the handshake.
 */
using System.Linq;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;
using X509RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Utilities;

namespace CyraZo.SslTcp
{
    internal class MyTlsAuthentication : TlsAuthentication
    {
        /// <summary>
        /// The server's chain must lead to a root this machine trusts, else the handshake ends.
        /// </summary>
        public void NotifyServerCertificate(Certificate serverCertificate)
        {
            var certificates = serverCertificate.GetCertificateList();
            // An empty list is rejected outright, since index 0 is read as the leaf below.
            if (certificates.Length == 0)
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            using (var chain = new X509Chain())
            {
                // Revocation lists are not fetched, as .NET's own TLS client does by default.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Later certificates are only candidate intermediates; the root must still come
                // from the machine's trust store.
                foreach (var certificate in certificates.Skip(1))
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(certificate.GetEncoded()));
                if (!chain.Build(new X509Certificate2(certificates[0].GetEncoded())))
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }
        }

        public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            // Null means no client certificate is sent if the server asks for one.
            return null;
        }
    }
}
