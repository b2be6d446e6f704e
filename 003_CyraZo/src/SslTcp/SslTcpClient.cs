/*
 * Runs a BouncyCastle TLS client with default settings, verifying the server through
 * MyTlsAuthentication's chain check.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Tls;

namespace CyraZo.SslTcp
{
    internal class SslTcpClient : DefaultTlsClient
    {
        public override TlsAuthentication GetAuthentication()
        {
            return new MyTlsAuthentication();
        }
    }
}
