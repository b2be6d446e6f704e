using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using CyraZo.Extensions;
using CyraZo.Handler;
using Newtonsoft.Json;
using Xunit;

namespace CyraZo.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void WithoutALicence_NothingIsValid()
        {
            var auth = new AuthorizationHandler();

            Assert.False(auth.CheckAuthorizationValid());
            Assert.Null(auth.GetCertType());
        }

        [Fact]
        public void DataDecrypt_UndoesDataEncryptOnlyWithItsKey()
        {
            var auth = new AuthorizationHandler();
            // The key is 16 characters. A different key makes DataDecrypt return null rather than
            // throw.
            var data = auth.DataEncrypt("{\"sn\":\"A-1\"}", "0123456789abcdef");

            Assert.Equal("{\"sn\":\"A-1\"}", auth.DataDecrypt(data, "0123456789abcdef"));
            Assert.Null(auth.DataDecrypt(data, "fedcba9876543210"));
        }

        [Fact]
        public void OfflineImport_RefusesMalformedAndExpiredResponses()
        {
            var auth = new AuthorizationHandler();
            var offline = new OfflineAuthHandler();
            // The expired response is encrypted with the MD5 of this machine's device id. That
            // lets ImportCert read it, so the refusal can only come from the expiry, set one day
            // ago in Unix milliseconds.
            var expired = auth.DataEncrypt(JsonConvert.SerializeObject(new
                {
                    cert = "token", sn = "SN-1", expired = DateTime.UtcNow.AddDays(-1).ToUnixTimeMilliseconds()
                }),
                offline.ToMD5(auth.GetDeviceId()));

            Assert.Equal(OfflineAuthHandler.ImportError.InvalidCert, offline.ImportCert("not a response"));
            Assert.Equal(OfflineAuthHandler.ImportError.AuthCertTimeout, offline.ImportCert(expired));
            Assert.False(auth.CheckAuthorizationValid());
        }

        /// <summary>
        /// Waits up to 30 s for the handler's result event and fails with "no answer" if none
        /// comes. Otherwise it returns the bool the event passed.
        /// </summary>
        private static bool Outcome(TaskCompletionSource<bool> result)
        {
            Assert.True(result.Task.Wait(30000), "no answer");
            return result.Task.Result;
        }

        [Fact]
        public void LicenceServer_RefusesRegisterAndRemoval()
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped so the
            // server process can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            // The server's dll path comes from the test assembly's AssemblyMetadata entry keyed
            // "LicenseServer".
            var dll = typeof(LicenceTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "LicenseServer").Value;
            using var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The server prints "listening" only after its listener has started. Reading that
                // line first keeps the requests from arriving before it can answer.
                Assert.Contains("listening", server.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("CYRAZO_LICENSE_API", "http://127.0.0.1:" + port);
                var auth = new AuthorizationHandler();
                Assert.False(auth.CheckAuthorizationValid());

                var registered = new TaskCompletionSource<bool>();
                auth.OnRegisterResult += registered.SetResult;
                auth.BeginRegister("CYRAZO-TEST-SN");
                Assert.False(Outcome(registered));
                Assert.Equal(-3, auth.LastRegisterError.Code);

                var removed = new TaskCompletionSource<bool>();
                auth.OnUnRegisterResult += removed.SetResult;
                auth.BeginUnRegister();
                Assert.False(Outcome(removed));

                Assert.False(auth.CheckAuthorizationValid());
            }
            finally
            {
                // Clearing the variable keeps later handlers off this server. The kill is needed
                // because the server loops forever.
                Environment.SetEnvironmentVariable("CYRAZO_LICENSE_API", null);
                server.Kill();
            }
        }
    }
}
