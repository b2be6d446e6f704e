/*
 * Runs a WPF wizard for registering, removing or transferring the product licence, either online
 * or through exchanged files. Each page is an AuthSteps record: a tab item, next and back page
 * numbers, a title, a main function run by Next, and an optional on-load function. ApplyWithIndex
 * and ApplyWithSteps select a page and set the title and buttons, and ButtonNext runs the current
 * page's main function, which decides where to go. Online work reports through
 * AuthorizationHandler events, and the handlers move UI updates through Dispatcher.BeginInvoke
 * before switching to the shared success or error page. Offline work goes through
 * OfflineAuthHandler, and _curImportType records which kind of response the file page should
 * import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using CyraZo.Annotations;
using CyraZo.Data;
using CyraZo.Handler;
using CyraZo.IO;
using CyraZo.Reporter;
using MessageBox = System.Windows.MessageBox;

namespace CyraZo
{
    /// <summary>
    /// AuthorizationHelperDialog.xaml 的互動邏輯
    /// </summary>
    public partial class AuthorizationHelperDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the pages reachable by index: position 0 is selection, 1 serial entry, 2 response
        /// file, 3 removal; ApplyWithIndex indexes straight into it.
        /// </summary>
        private readonly List<AuthSteps> Steps;
        /// <summary>
        /// Index of the last page shown through ApplyWithIndex; -2 is the marker GoError sets so
        /// that Back returns to page 0.
        /// </summary>
        private int currentIndex = -1;

        /// <summary>
        /// IsReady is cleared while a step is working and set again when it finishes or fails; the
        /// setter raises PropertyChanged so bindings on this DataContext see every change.
        /// </summary>
        private bool _isReady;

        public bool IsReady
        {
            get => _isReady;
            set
            {
                _isReady = value;
                OnPropertyChanged("IsReady");
            }
        }

        /// <summary>
        /// The end pages are not in Steps, so they are only reached by passing them to
        /// ApplyWithSteps.
        /// </summary>
        private readonly AuthSteps steps_Success;
        private readonly AuthSteps steps_Error;

        /// <summary>
        /// Filled in before switching to the error or success page; the on-load functions of those
        /// pages copy them into their labels.
        /// </summary>
        private string errorMessage;
        private string successMessage;

        public AuthorizationHelperDialog()
        {
            InitializeComponent();
            // Stored so the message boxes below are parented to this dialog.
            _owner           = this;
            IsReady          = true;
            // The dialog is its own DataContext, which is what lets XAML bind to IsReady.
            DataContext      = this;
            var S1_Select    = new AuthSteps(S1, 1, -1, "選擇需要的授權操作", S1Func);
            var S2_Register  = new AuthSteps(S2, 2, 0, "請輸入授權或憑證", S2Func);
            var S3_LoadAuth  = new AuthSteps(S3, 2, 0, "請輸入離線回應檔案", S3Func);
            var S4_Auth      = new AuthSteps(S4, 4, 0, "請選擇移除授權方式", S4Func, S4OnloadFunc);
            steps_Success = new AuthSteps(S_Success, -1, -1, "完成", null, S_SuccessOnloadFunc);
            steps_Error   = new AuthSteps(Error, -1, 0, "發生錯誤", null, S_ErrorLoadFunc);
            _cur_Steps    = S1_Select;

            Steps = new List<AuthSteps>()
            {
                S1_Select,
                S2_Register,
                S3_LoadAuth,
                S4_Auth
            };

            // Sets the status label: an invalid licence reads as unregistered, a valid one shows
            // the remaining days when GetRemainDays returns 0 or more, and a negative value such
            // as -1 shows only "registered" with no day count.
            var handler = new AuthorizationHandler();
            if (!handler.CheckAuthorizationValid())
            {
                LabelRegisterStatus.Content = "尚未註冊";
            }
            else
            {
                int days = handler.GetRemainDays();
                if (days >= 0)
                {
                    LabelRegisterStatus.Content = $"已註冊 (剩餘 {days} 天)";
                }
                else
                {
                    LabelRegisterStatus.Content = "已註冊";
                }
            }

            // Shows the selection page so the title, Back and Next buttons are set before the
            // dialog appears.
            ApplyWithIndex(0);
        }

        /// <summary>
        /// Pings google.com synchronously on the calling thread; any exception, a null reply or a
        /// status other than Success all count as offline.
        /// </summary>
        private bool IsConnectToNetwork()
        {
            try
            {
                using var ping = new Ping();
                var  pr   = ping.Send("google.com");
                return pr?.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With neither the register radio nor a remove or transfer radio checked, nothing happens
        /// and the page stays.
        /// </summary>
        private void S1Func(AuthSteps s)
        {
            IsReady = true;
            if (radioRegister.IsChecked == true)
            {
                ApplyWithIndex(s.GoNext);
            }
            else if (radioRemove.IsChecked == true || radioTransfer.IsChecked == true)
            {
                // Removal, and a transfer, which starts with removing the licence here, jump
                // straight to index 3 and skip the serial and response pages.
                ApplyWithIndex(3);
            }
        }

        /// <summary>
        /// IsReady is false while checking; every early return and every completion path sets it
        /// back to true.
        /// </summary>
        private void S2Func(AuthSteps s)
        {
            IsReady = false;
            if (radioOnlineRegister.IsChecked == true)
            {
                // The uppercased serial is written back to the box, so the user sees the form that
                // is checked and sent.
                textSerialNumber.Text = textSerialNumber.Text.ToUpper();
                string serial = textSerialNumber.Text;
                // A serial must be exactly 16 characters; anything else is rejected before any
                // network work.
                if (serial.Length != 16)
                {
                    MessageBox.Show("序號格式錯誤，請重新確認您的序號是否正確。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                    IsReady = true;
                    return;
                }

                LabelStatus.Content        = "正在檢查網路環境";
                ProgressBar.IsIndeterminate = true;
                if (!IsConnectToNetwork())
                {
                    MessageBox.Show("無法連接至認證伺服器，請檢查您的網路環境。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                    IsReady                     = true;
                    LabelStatus.Content         = "";
                    ProgressBar.IsIndeterminate = false;
                    return;
                }

                LabelStatus.Content = "註冊中...";

                var handler = new AuthorizationHandler();
                // Both handlers are attached before BeginRegister is called. A successful
                // registration does not finish here: it starts BeginGetAdditionalInfo, and the
                // OnAdditionalInfo handler below shows the success page.
                handler.OnRegisterResult += (success) =>
                {
                    if (success)
                    {
                        handler.BeginGetAdditionalInfo();
                    }
                    else
                    {
                        if (handler.LastRegisterError != null)
                        {
                            errorMessage = "在註冊時發生錯誤。\n" +
                                           $"Code：{handler.LastRegisterError.Code}\n";
                            // Maps known server codes to an explanation: -1 points to the system
                            // clock, -2 to bad parameters, -3 and -4 to an invalid or already used
                            // serial, and any other code to a system error.
                            switch (handler.LastRegisterError.Code)
                            {
                                case -1:
                                    errorMessage += "說明：請檢查系統的時間是否準確。";
                                    break;
                                case -2:
                                    errorMessage += "說明：參數錯誤。";
                                    break;
                                case -3:
                                case -4:
                                    errorMessage += "說明：序號無效，序號可能已被註冊或非本產品序號";
                                    break;
                                default:
                                    errorMessage += "說明：系統錯誤。";
                                    break;
                            }
                        }
                        else
                        {
                            errorMessage = "在註冊時發生錯誤。";
                        }

                        // UI changes from the callback are queued on the dialog's dispatcher
                        // rather than made directly.
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            IsReady                     = true;
                            LabelStatus.Content         = "";
                            ProgressBar.IsIndeterminate = false;
                            ApplyWithSteps(steps_Error);
                        }));
                    }
                };
                handler.OnAdditionalInfo += (success, rawData) =>
                {
                    // The extra info is optional: when it fails or returns null, nothing is saved,
                    // but the success page is still shown because registration already succeeded.
                    if (success && rawData != null)
                    {
                        // The raw string is deserialized as JSON into AdditionalInfo and handed to
                        // ConfigIO for saving.
                        ConfigIO.SaveConfig(Newtonsoft.Json.JsonConvert.DeserializeObject<AdditionalInfo>(rawData));
                    }

                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        IsReady                     = true;
                        LabelStatus.Content         = "";
                        ProgressBar.IsIndeterminate = false;
                        successMessage              = "註冊成功，感謝您的支持";
                        ApplyWithSteps(steps_Success);
                    }));
                };
                handler.BeginRegister(serial.Trim());
            }
            else if (radioOfflineRegister.IsChecked == true)
            {
                // Offline registration only records that the response page should import a
                // registration certificate, then moves to this step's GoNext page.
                IsReady               = true;
                _curImportType = ImportRespCertType.Register;
                ApplyWithIndex(s.GoNext);
            }
        }

        /// <summary>
        /// Reads the whole chosen response file and imports it according to _curImportType. Only
        /// Register does anything; None and RemoveAuth leave the page as it is.
        /// </summary>
        private void S3Func(AuthSteps s)
        {
            IsReady = false;
            // A missing file is reported and the page stays ready for another path.
            if (!File.Exists(textInputAuthRespFilePath.Text))
            {
                MessageBox.Show(_owner, "檔案不存在", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                IsReady = true;
                return;
            }

            try
            {
                var client = new OfflineAuthHandler();
                using (var sr = new StreamReader(textInputAuthRespFilePath.Text))
                {
                    var r = sr.ReadToEnd();
                    switch (_curImportType)
                    {
                        case ImportRespCertType.None:
                            break;
                        case ImportRespCertType.Register:
                            switch (client.ImportCert(r))
                            {
                                case OfflineAuthHandler.ImportError.Success:
                                    IsReady        = true;
                                    successMessage = "註冊成功，感謝您的支持";
                                    ApplyWithSteps(steps_Success);
                                    break;
                                case OfflineAuthHandler.ImportError.AuthCertTimeout:
                                    IsReady = true;
                                    MessageBox.Show(_owner, "憑證逾時。\n超過產生請求檔所規定的時間。", "錯誤", MessageBoxButton.OK,
                                                    MessageBoxImage.Error);
                                    break;
                                default:
                                    // Any other import result throws, which the catch below turns
                                    // into the generic error box and a log entry.
                                    throw new ArgumentOutOfRangeException();
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(_owner, "發生未知的錯誤", "錯誤", MessageBoxButton.OK,
                                MessageBoxImage.Error);
                ReporterLogger.Error(x);
            }

            // Reached after success, timeout or a caught exception, so the page is always ready
            // again when this returns.
            IsReady = true;
        }

        /// <summary>
        /// Shows the serial of the current licence as soon as the removal page loads.
        /// </summary>
        private void S4OnloadFunc(AuthSteps s)
        {
            var a = new AuthorizationHandler();
            textRemoveAuthSerialNumber.Text = a.GetSn();
        }
        
        private void S4Func(AuthSteps s)
        {
            IsReady = false;
            var handler = new AuthorizationHandler();
            // Removal needs a stored serial; an empty or null one means there is nothing to
            // remove.
            if (string.IsNullOrEmpty(handler.GetSn()))
            {
                MessageBox.Show(_owner, "產品授權無效或尚未註冊。", "錯誤", MessageBoxButton.OK,
                                MessageBoxImage.Error);
                IsReady = true;
                return;
            }
            if (radioAuthOnlineRemove.IsChecked == true)
            {
                LabelStatus.Content        = "正在檢查網路環境";
                ProgressBar.IsIndeterminate = true;
                if (!IsConnectToNetwork())
                {
                    MessageBox.Show("無法連接至認證伺服器，請檢查您的網路環境。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                    IsReady                     = true;
                    LabelStatus.Content         = "";
                    ProgressBar.IsIndeterminate = false;
                    return;
                }

                LabelStatus.Content = "移除授權中...";

                // The success page and the failure message are both shown only when the unregister
                // result arrives.
                handler.OnUnRegisterResult += (flag) =>
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (flag)
                        {
                            successMessage = "授權移除成功，您可以將此序號轉移至其他電腦了";
                            IsReady        = true;
                            ApplyWithSteps(steps_Success);
                        }
                        else
                        {
                            IsReady = true;
                            MessageBox.Show(_owner, "移除授權失敗，請檢查您的網路環境。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }));
                };
                handler.BeginUnRegister();
            }else if (radioAuthOfflineRemove.IsChecked == true)
            {
                // Offline removal does not run here; the message directs the user to the export
                // button, whose handler does the removal.
                IsReady               = true;
                _curImportType = ImportRespCertType.RemoveAuth;
                MessageBox.Show(_owner, "請直接匯出授權檔案。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // IsReady stays false while the online unregister is pending, and the result callback
            // sets it back to true.
            IsReady = false;
        }

        /// <summary>
        /// Clears the busy indicator left by online work and shows the message prepared before
        /// switching here.
        /// </summary>
        private void S_SuccessOnloadFunc(AuthSteps s)
        {
            IsReady = true;
            LabelStatus.Content = "";
            ProgressBar.IsIndeterminate = false;
            labelSuccessMsg.Text = successMessage;
        }

        private void S_ErrorLoadFunc(AuthSteps s)
        {
            IsReady = true;
            LabelStatus.Content = "";
            ProgressBar.IsIndeterminate = false;
            // The error text is set through a queued dispatcher call, so it appears after the
            // current work on the UI thread finishes.
            this.Dispatcher.BeginInvoke((Action)(() =>
                                                 {
                                                     labelErrorMessage.Text = errorMessage;
                                                 }));
        }
        
        // 切換頁面

        private void ApplyWithIndex(int index)
        {
            // A negative index such as GoBack -1 means "no page", so the call leaves the current
            // page as it is.
            if (index < 0)
            {
                return;
            }

            // Pages shown through ApplyWithSteps alone, such as success and error, leave
            // currentIndex unchanged.
            currentIndex           = index;
            AuthSteps AuthSteps = Steps[index];
            ApplyWithSteps(AuthSteps);
        }

        private void ApplyWithSteps(AuthSteps s)
        {
            _cur_Steps       = s;
            // Selecting the page's tab item is what brings that page into view.
            s.Item.IsSelected = true;
            TitleLabel.Content = s.Title ?? "";
            // A back value of -1 disables Back, and a next value of -1 turns Next into Close.
            BackButton.IsEnabled = s.GoBack > -1;
            if (s.GoNext > -1)
            {
                NextButton.Content = "下一步";
            }
            else
            {
                NextButton.Content = "關閉";
            }

            // The on-load function runs last, so it can change labels and IsReady after the
            // defaults above have been applied.
            s.OnLoadFunction?.Invoke(s);
        }

        /// <summary>
        /// Shows the error page through its tab item directly, without steps_Error, and sets -2 so
        /// Back goes to page 0.
        /// </summary>
        private void GoError()
        {
            Error.IsSelected     = true;
            currentIndex         = -2;
            TitleLabel.Content   = "發生錯誤";
            BackButton.IsEnabled = true;
            NextButton.Content   = "關閉";
        }

        /// <summary>
        /// On pages with a next value above -1, Next only runs the main function, which chooses the
        /// following page itself; on the end pages it closes the dialog.
        /// </summary>
        private void ButtonNext(object sender, RoutedEventArgs e)
        {
            if (_cur_Steps == null)
            {
                return;
            }

            var AuthSteps = _cur_Steps;
            if (AuthSteps.GoNext > -1)
            {
                AuthSteps.MainFunction?.Invoke(AuthSteps);
            }
            else
            {
                Close();
            }
        }

        private void ButtonBack(object sender, RoutedEventArgs e)
        {
            if (_cur_Steps == null)
            {
                return;
            }

            // Back on the -2 error marker restarts at the selection page; otherwise it follows the
            // current page's back value through ApplyWithIndex.
            if (currentIndex == -2)
            {
                ApplyWithIndex(0);
            }
            else
            {
                var AuthSteps = _cur_Steps;
                ApplyWithIndex(AuthSteps.GoBack);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
                
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Tells S3Func which kind of response file is expected; it is set by the offline register
        /// and removal paths.
        /// </summary>
        private enum ImportRespCertType
        {
            None,
            Register,
            RemoveAuth
        }

        private readonly Window _owner;
        private AuthSteps _cur_Steps;
        private ImportRespCertType _curImportType;

        // Event

        private void OnGenerateOfflineCert_OnClick(object sender, RoutedEventArgs e)
        {
            textSerialNumber.Text = textSerialNumber.Text.ToUpper();
            string serial = textSerialNumber.Text;
            if (string.IsNullOrEmpty(serial) || serial.Length != 16)
            {
                MessageBox.Show(_owner, "匯出前請先輸入序號");
                return;
            }

            var client = new OfflineAuthHandler();
            if (client.SaveOfflineRequestFile(serial) == OfflineAuthHandler.RequestError.Success)
            {
                _curImportType = ImportRespCertType.Register;
                ApplyWithIndex(2);
            }
            else
            {
                MessageBox.Show(_owner, "匯出失敗，請確認您是否有寫入檔案到裝置的權限。", "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);                
            }
        }

        /// <summary>
        /// Lets the user pick a response file; an empty or null path leaves the text box unchanged.
        /// </summary>
        private void AuthResponseFileImport_OnClick(object sender, RoutedEventArgs e)
        {
            var Client = new OfflineAuthHandler();
            var filePath  = Client.ImportResponseCert();
            if (!string.IsNullOrEmpty(filePath))
            {
                textInputAuthRespFilePath.Text = filePath;
            }
        }

        private void GenerateAuthRemoveRequest_OnClick(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes continues, because the steps below remove the local licence.
            if (MessageBox.Show(_owner, "匯出文件後將會自動移除本機授權，您需要將匯出的檔案寄送與我們的客服中心幫您做註銷序號綁定。完成所有步驟後您將可以使用先前的序號在其他電腦進行註冊了。\n是否繼續進行授權檔案匯出?",
                                "訊息",MessageBoxButton.YesNo, MessageBoxImage.Question
                                ) != MessageBoxResult.Yes)
        {
            return;
        }

        var Client = new OfflineAuthHandler();        
            // The request is exported before anything is deleted, so a failed export leaves the
            // local licence in place.
            if (Client.ExportRemoveRequest() != OfflineAuthHandler.RequestError.Success)
            {
                MessageBox.Show(_owner, "無法匯出請求文件。", "錯誤",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            
            // 搞定，刪除本地授權檔案
            var authHandler = new AuthorizationHandler();
            // The licence files are removed locally without contacting the server; the exported
            // file is the only record of the removal.
            authHandler.RemoveAuthFilesDirectly();
            
            _curImportType = ImportRespCertType.RemoveAuth;
            successMessage = "已移除授權，請記得將檔案交與我們的客服人員";
            ApplyWithSteps(steps_Success);
        }
    }
}
