using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using CyraZo.Extensions;
using CyraZo.Reporter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraZo.Handler
{
    /// <summary>
    /// The offline licence files: the request this computer sends, the response it imports, and
    /// the exchange file that hands an offline licence back. The OfflineAuthorization window and
    /// the AuthorizationHelperDialog both go through here.
    /// </summary>
    public class OfflineAuthHandler
    {
        public enum ImportError
        {
            Success,
            AuthCertTimeout,
            InvalidCert,
            SaveFailed
        }

        public enum RequestError
        {
            Success,
            Cancelled,
            NoAuthorization,
            NotOfflineAuth,
            WriteFailed
        }

        private const string pubKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAq1Okw2Bl3gtfrw4zy4p1v5WC2BQYrx46DCCjVB+PzG/F" +
            "fjcpKMB0P9T3Ys9IdHFzghf9+IYAi2+WlT2e4455TWqkPGYafhKdTBdkWPu2bS32VNKGPTd7/bB3Zbng0CSuFil8" +
            "VxNqb9x2/sZ2ZyhLlu0OP5c0BVhh7NhPHQ4gL/GK7MgvIkp6QXAMWHrB73PWySy/pBy0CFhUCYnDLpiS6iT0ssqi" +
            "BnDSNS+S4qjs1MfMxKziwcRKunuwcwX6zud/1pF93uRtR+a/BHI1VfG/jst1mcc9erwQ58Lr2vu7Q0OGEUV9mtts" +
            "8iEYvW1tNpidsO8rdO6e4n45xKG1eZLWAwIDAQAB";


        private readonly AuthorizationHandler handler = new AuthorizationHandler();

        public string ToMD5(string str)
        {
            using (var md5 = MD5.Create())
            {
                var data = Encoding.UTF8.GetBytes(str);
                var hash = md5.ComputeHash(data);
                var sb = BitConverter.ToString(hash).Replace("-", string.Empty).ToUpper();
                return sb;
            }
        }

        /// <summary>
        /// The request file's text: the request encrypted with a key made from this computer's id,
        /// and that key encrypted for the licence server.
        /// </summary>
        public string CreateRequest(string sn)
        {
            var deviceId = handler.GetDeviceId();

            var obj = new
            {
                timestamp = DateTime.UtcNow.ToUnixTimeMilliseconds(),
                device_id = deviceId,
                app_id = "YOUR_APP_ID",
                sn = sn
            };
            var md5 = ToMD5(deviceId);
            var authRequest = new
            {
                encString = handler.DataEncrypt(JsonConvert.SerializeObject(obj), md5),
                revString = handler.AesKeyEncrypt(md5, pubKey)
            };
            return JsonConvert.SerializeObject(authRequest);
        }

        public RequestError SaveOfflineRequestFile(string sn)
        {
            var saveDlg = new SaveFileDialog();
            saveDlg.FileName = "BratezoLicenseRequest";
            saveDlg.Filter = "Authorization request file (.req)|*.req";
            return SaveWithDialog(saveDlg, () => CreateRequest(sn));
        }

        /// <summary>
        /// Asks for a response file; returns its path, or null when none was chosen.
        /// </summary>
        public string ImportResponseCert()
        {
            var openDlg = new OpenFileDialog();
            openDlg.Filter = "License response file (.rsp)|*.rsp";
            var result = openDlg.ShowDialog();
            return result == DialogResult.OK || result == DialogResult.Yes ? openDlg.FileName : null;
        }

        /// <summary>
        /// Reads a response made for this computer and stores its licence unless it has expired.
        /// </summary>
        public ImportError ImportCert(string rawCert)
        {
            string certToken, sn;
            var expired = (long) 0;
            try
            {
                var cert = JsonConvert.DeserializeObject<JObject>(
                    handler.DataDecrypt(rawCert, ToMD5(handler.GetDeviceId())));
                certToken = cert["cert"].Value<string>();
                sn = cert["sn"].Value<string>();

                if (cert.TryGetValue("expired", out _))
                {
                    expired = cert["expired"].Value<long>();
                }
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
                return ImportError.InvalidCert;
            }

            if (DateTime.UtcNow.ToUnixTimeMilliseconds() > expired)
                return ImportError.AuthCertTimeout;

            return handler.SaveOfflineCert(certToken, sn) ? ImportError.Success : ImportError.SaveFailed;
        }

        /// <summary>
        /// Writes the exchange file that hands this computer's offline licence back. Removing the
        /// local licence afterwards is the caller's step.
        /// </summary>
        public RequestError ExportRemoveRequest()
        {
            if (!handler.CheckAuthorizationValid())
                return RequestError.NoAuthorization;

            if (handler.GetCertType() != "offline_auth")
                return RequestError.NotOfflineAuth;

            var saveDlg = new SaveFileDialog();
            saveDlg.FileName = "BratezoLicenseExchange";
            saveDlg.Filter = "Authorization exchange file (.exg)|*.exg";
            return SaveWithDialog(saveDlg, () =>
            {
                var encObj = new
                {
                    sn = handler.GetSn(),
                    token = handler.GetCertToken()
                };
                var encString =
                    handler.DataEncrypt(
                        JsonConvert.SerializeObject(encObj),
                        ToMD5(handler.GetDeviceId()));

                var certObj = new
                {
                    type = "exchange_auth",
                    encString = encString,
                    revString = handler.AesKeyEncrypt(ToMD5(handler.GetDeviceId()), pubKey)
                };
                return JsonConvert.SerializeObject(certObj);
            });
        }

        private static RequestError SaveWithDialog(SaveFileDialog saveDlg, Func<string> content)
        {
            var result = saveDlg.ShowDialog();
            if (result != DialogResult.OK && result != DialogResult.Yes)
                return RequestError.Cancelled;

            try
            {
                var data = Encoding.ASCII.GetBytes(content());
                using (var stream = new FileStream(saveDlg.FileName, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }

                return RequestError.Success;
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e);
                return RequestError.WriteFailed;
            }
        }
    }
}
