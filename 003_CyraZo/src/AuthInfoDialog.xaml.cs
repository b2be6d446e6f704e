/*
 * Dialog that shows the stored serial number, the registration state and the license expiry, read
 * fresh from a new AuthorizationHandler on each refresh. It fills the labels on construction and
 * again after the authorization management dialog closes, since that dialog can register or remove
 * the license.
 */
using CyraZo.Extensions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CyraZo
{
    /// <summary>
    /// AuthInfoDialog.xaml 的互動邏輯
    /// </summary>
    public partial class AuthInfoDialog : Window
    {
        public AuthInfoDialog()
        {
            InitializeComponent();

            UpdateAuth();
        }

        /// <summary>
        /// Labels are blanked first so a refresh never keeps text from an earlier state.
        /// </summary>
        private void UpdateAuth()
        {
            var authHandler = new AuthorizationHandler();
            var sn = authHandler.GetSn();
            this.labRegisterStatus.Content = "";
            this.labExpiredTime.Content = "";
            this.textSerialNumber.Text = "";

            if (!string.IsNullOrEmpty(sn))
            {
                this.textSerialNumber.Text = sn.ToUpper();
                this.labRegisterStatus.Content = "已授權";
                
                if(authHandler.CheckAuthorizationValid())
                {
                    var remainDays = authHandler.GetRemainDays();
                    // -1 means the license has no expiry; other values are whole days left.
                    if(remainDays == -1)
                    {
                        this.labExpiredTime.Content = "無使用期限";
                    }
                    else if(remainDays >= 0)
                    {
                        var expiredMilliseconds = authHandler.GetExpiredMilliseconds().UnixMillisecondTimeToDateTime();
                        var localDateTime = expiredMilliseconds.ToLocalTime();
                        // Days are truncated, so a license with 20 hours left gives 0 and shows
                        // the due-today text instead of a day count.
                        if(remainDays > 0)
                            this.labRegisterStatus.Content = $"已授權 (剩餘{authHandler.GetRemainDays()} 日)";
                        else
                            this.labRegisterStatus.Content = $"今日到期";
                        this.labExpiredTime.Content = localDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                }
                else
                {
                    this.labRegisterStatus.Content = "授權無效";
                    this.labExpiredTime.Content = "";
                }

                

            }
            else
            {
                this.labRegisterStatus.Content = "未註冊";

            }
        }

        private void AuthManage_OnClick(object sender, RoutedEventArgs e)
        {
            var win = new AuthorizationHelperDialog
            {
                Owner = this
            };
            win.ShowDialog();
            // Runs after the modal dialog returns, so any change made there shows at once.
            UpdateAuth();
        }
    }
}
