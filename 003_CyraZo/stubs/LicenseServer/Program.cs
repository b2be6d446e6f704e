// A stand-in for the licence server that AuthorizationHandler talks to; it always refuses.
// Start it with a port (dotnet run -- 5099) and set CYRAZO_LICENSE_API=http://127.0.0.1:5099.
// It hands out an RSA public key made at start, so the client's own encryption runs, and reads
// every register, remove authorization and additional info request with the private key: one it
// can't read gets code -2 (parameter error), any other code -3 (invalid serial). It makes no licence.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyraZo.Stubs.LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            using var rsa = RSA.Create(2048);
            var key = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            var hashKey = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(key))).ToLowerInvariant();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{port}/");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var (status, body) = (request.HttpMethod, request.Url!.AbsolutePath) switch
                {
                    ("GET", "/apiv12_pub_keys") => (200, (object)new { hashKey, update = false, key }),
                    ("POST", "/apiv12_register" or "/apiv12_removeAuthorization" or "/apiv12_additionalinfo")
                        => Refuse(rsa, request),
                    _ => (404, Error(-2, "parameter_error", "no such route"))
                };

                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Reads a request as the client makes it: { data, key }, key being the AES key encrypted
        /// with the public key, data the JSON encrypted with that AES key (ECB, PKCS7).
        /// </summary>
        private static (int, object) Refuse(RSA rsa, HttpListenerRequest request)
        {
            try
            {
                using var json = JsonDocument.Parse(request.InputStream);
                var encryptedKey = Convert.FromBase64String(json.RootElement.GetProperty("key").GetString()!);
                var data = Convert.FromBase64String(json.RootElement.GetProperty("data").GetString()!);

                using var aes = Aes.Create();
                aes.Key = rsa.Decrypt(encryptedKey, RSAEncryptionPadding.Pkcs1);
                JsonDocument.Parse(aes.DecryptEcb(data, PaddingMode.PKCS7)).Dispose();
            }
            catch (Exception)
            {
                return (400, Error(-2, "parameter_error", "the request could not be read"));
            }

            return (403, Error(-3, "invalid_sn", "the serial number is not valid"));
        }

        private static object Error(int code, string type, string msg) => new { code, type, msg };
    }
}
