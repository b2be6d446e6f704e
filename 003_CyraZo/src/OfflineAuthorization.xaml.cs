/*
 * Drives the offline authorization window: it shows the machine serial number, saves an offline
 * request file, imports a response certificate read from disk, and exports a removal request. Each
 * action creates its own OfflineAuthHandler, so no handler state carries from one button to the
 * next. Result enums are mapped to message boxes, and the window closes only on a successful
 * import or export.
 */
using System.IO;
using System.Text;
using System.Windows;
using CyraZo.Handler;

namespace CyraZo
{
    /// <summary>
    /// OfflineAuthorization.xaml 的互動邏輯
    /// </summary>
    public partial class OfflineAuthorization
    {
        public OfflineAuthorization()
        {
            InitializeComponent();

            var handler = new AuthorizationHandler();

            // The request file is built from whatever this box holds when the save button is
            // clicked, not from a value cached here.
            textSerialNumber.Text = handler.GetSn();
        }

        private void ButtonSaveOfflineRequestFileClick(object sender, RoutedEventArgs e)
        {
            new OfflineAuthHandler().SaveOfflineRequestFile(textSerialNumber.Text);
        }

        private void ImportOfflineCert(object sender, RoutedEventArgs e)
        {
            var filePath = new OfflineAuthHandler().ImportResponseCert();
            // A null or empty path from ImportResponseCert is treated as no file chosen, so
            // nothing is read and no message appears.
            if (!string.IsNullOrEmpty(filePath))
            {
                // The response file is decoded as ASCII, so any non-ASCII byte turns into '?'
                // before the text reaches ImportCert.
                using (var reader = new StreamReader(filePath, Encoding.ASCII))
                {
                    var fileContent = reader.ReadToEnd();
                    ImportCert(fileContent);
                }
            }
        }


        private void ImportCert(string rawCert)
        {
            // Only Success closes the window; timeout, save failure and any other code leave it
            // open so the user can try another file.
            switch (new OfflineAuthHandler().ImportCert(rawCert))
            {
                case OfflineAuthHandler.ImportError.Success:
                    MessageBox.Show("離線憑證啟用成功");
                    Close();
                    break;
                case OfflineAuthHandler.ImportError.AuthCertTimeout:
                    MessageBox.Show("離線憑證逾時，請聯繫客服人員。");
                    break;
                case OfflineAuthHandler.ImportError.SaveFailed:
                    MessageBox.Show("離線憑證啟用失敗");
                    break;
                default:
                    MessageBox.Show("離線匯入失敗，請聯繫公司客服人員以提供協助");
                    break;
            }
        }

        private void ExportOfflineCertClick(object sender, RoutedEventArgs e)
        {
            switch (new OfflineAuthHandler().ExportRemoveRequest())
            {
                case OfflineAuthHandler.RequestError.Success:
                    // Local authorization files are deleted only after the removal request was
                    // exported, so a failed or cancelled export keeps the current authorization.
                    new AuthorizationHandler().RemoveAuthFilesDirectly();
                    MessageBox.Show("授權轉出成功，請至您要轉移的電腦，開啟應用程式後輸入此轉移授權檔案");
                    Close();
                    break;
                case OfflineAuthHandler.RequestError.NoAuthorization:
                    MessageBox.Show("找不到任何的授權資料");
                    break;
                case OfflineAuthHandler.RequestError.NotOfflineAuth:
                    MessageBox.Show("線上授權無法匯出");
                    break;
                // Cancelled shows no message and leaves the window open.
                case OfflineAuthHandler.RequestError.Cancelled:
                    break;
                default:
                    MessageBox.Show("無轉出任何授權檔案，請確認您的授權存在，若有問題請聯繫客服人員。");
                    break;
            }
        }
    }
}
