using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using CyraZo.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyraZo
{
    /// <summary>
    /// OfflineAuthorization.xaml 的互動邏輯
    /// </summary>
    public partial class OfflineAuthorization
    {
        private const string pubKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAq1Okw2Bl3gtfrw4zy4p1v5WC2BQYrx46DCCjVB+PzG/F" +
            "fjcpKMB0P9T3Ys9IdHFzghf9+IYAi2+WlT2e4455TWqkPGYafhKdTBdkWPu2bS32VNKGPTd7/bB3Zbng0CSuFil8" +
            "VxNqb9x2/sZ2ZyhLlu0OP5c0BVhh7NhPHQ4gL/GK7MgvIkp6QXAMWHrB73PWySy/pBy0CFhUCYnDLpiS6iT0ssqi" +
            "BnDSNS+S4qjs1MfMxKziwcRKunuwcwX6zud/1pF93uRtR+a/BHI1VfG/jst1mcc9erwQ58Lr2vu7Q0OGEUV9mtts" +
            "8iEYvW1tNpidsO8rdO6e4n45xKG1eZLWAwIDAQAB";


        public OfflineAuthorization()
        {
            InitializeComponent();

            var handler = new AuthorizationHandler();

            textSerialNumber.Text = handler.GetSn();
        }

        private void ButtonSaveOfflineRequestFileClick(object sender, RoutedEventArgs e)
        {
            var handler = new AuthorizationHandler();
            var sn = textSerialNumber.Text;
            var deviceId = handler.GetDeviceId();

            var obj = new
            {
                timestamp = DateTime.UtcNow.ToUnixTimeMilliseconds(),
                device_id = deviceId,
                app_id = "YOUR_APP_ID",
                sn = sn
            };
            var md5 = ToMD5(deviceId);
            var encString = handler.DataEncrypt(JsonConvert.SerializeObject(obj), md5);
            var revString = handler.AesKeyEncrypt(md5, pubKey);

            var saveDlg = new System.Windows.Forms.SaveFileDialog();
            saveDlg.FileName = "BratezoLicenseRequest";
            saveDlg.Filter = "Authorization request file (.req)|*.req";
            var result = saveDlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK ||
                result == System.Windows.Forms.DialogResult.Yes)
            {
                var filePath = saveDlg.FileName;

                var authRequest = new
                {
                    encString = encString,
                    revString = revString
                };

                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(authRequest));

                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
            }
        }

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

        private void ImportOfflineCert(object sender, RoutedEventArgs e)
        {
            var openDlg = new System.Windows.Forms.OpenFileDialog();
            openDlg.Filter = "License response file (.rsp)|*.rsp";
            var result = openDlg.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK ||
                result == System.Windows.Forms.DialogResult.Yes)
            {
                using (var reader = new StreamReader(openDlg.FileName, Encoding.ASCII))
                {
                    var fileContent = reader.ReadToEnd();
                    ImportCert(fileContent);
                }
            }
        }


        private void ImportCert(string rawCert)
        {
            try
            {
                var handler = new AuthorizationHandler();
                var cert = JsonConvert.DeserializeObject<JObject>(
                    handler.DataDecrypt(rawCert, ToMD5(handler.GetDeviceId())));
                var certToken = cert["cert"].Value<string>();
                var sn = cert["sn"].Value<string>();

                var expired = (long) 0;
                if (cert.TryGetValue("expired", out _))
                {
                    expired = cert["expired"].Value<long>();
                }

                if (DateTime.UtcNow.ToUnixTimeMilliseconds() > expired)
                {
                    MessageBox.Show("離線憑證逾時，請聯繫客服人員。");
                    return;
                }

                if (handler.SaveOfflineCert(certToken, sn))
                {
                    MessageBox.Show("離線憑證啟用成功");
                    Close();
                }
                else
                {
                    MessageBox.Show("離線憑證啟用失敗");
                }
            }
            catch
            {
                MessageBox.Show("離線匯入失敗，請聯繫公司客服人員以提供協助");
            }
        }

        private void ExportOfflineCertClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var handler = new AuthorizationHandler();
                if (!handler.CheckAuthorizationValid())
                {
                    MessageBox.Show("找不到任何的授權資料");
                    return;
                }

                if (handler.GetCertType() != "offline_auth")
                {
                    MessageBox.Show("線上授權無法匯出");
                    return;
                }

                var saveDlg = new System.Windows.Forms.SaveFileDialog();
                saveDlg.FileName = "BratezoLicenseExchange";
                saveDlg.Filter = "Authorization exchange file (.exg)|*.exg";
                var result = saveDlg.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK ||
                    result == System.Windows.Forms.DialogResult.Yes)
                {
                    using (var stream = new FileStream(saveDlg.FileName, FileMode.Create, FileAccess.Write))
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

                        var data = Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(certObj));

                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        handler.RemoveAuthFilesDirectly();

                        MessageBox.Show("授權轉出成功，請至您要轉移的電腦，開啟應用程式後輸入此轉移授權檔案");

                        Close();
                    }
                }
            }
            catch
            {
                MessageBox.Show("無轉出任何授權檔案，請確認您的授權存在，若有問題請聯繫客服人員。");
            }
        }
    }
}
