/*
 * Runs the serial-number registration dialog as a two-step asynchronous exchange. BeginRegister
 * starts the request, and a successful OnRegisterResult starts BeginGetAdditionalInfo.
 * OnAdditionalInfo then saves the returned settings and closes the dialog with DialogResult true.
 * UI work in both callbacks goes through Dispatcher.BeginInvoke. Closing the window unsubscribes
 * both events and aborts outstanding tasks.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CyraZo.Data;
using CyraZo.Extensions;
using CyraZo.IO;

namespace CyraZo
{
    public partial class RegisterWindow
    {
        private AuthorizationHandler handler;

        public RegisterWindow(string defaultSn = "")
        {
            InitializeComponent();
            handler = new AuthorizationHandler();
            handler.OnRegisterResult += Handler_OnRegisterResult;
            handler.OnAdditionalInfo += Handler_OnAdditionalInfo;
            textSN.Text = defaultSn;
            textSN.Focus();
        }

        private void Handler_OnAdditionalInfo(bool success, string rawData)
        {
            try
            {
                // The success flag is not checked, and parse or save errors are swallowed, so the
                // success message and close still follow.
                var additional = Newtonsoft.Json.JsonConvert.DeserializeObject<AdditionalInfo>(rawData);
                ConfigIO.SaveConfig(additional);
            }
            catch
            {
                // ignored
            }

            Dispatcher.BeginInvoke(new Action((() =>
            {
                MessageBox.Show("MsgRegisterSuccess".L(), "TitleInfo".L(), MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);

                // DialogResult true tells a ShowDialog caller that registration finished.
                this.DialogResult = true;
                Close();
            })));
        }

        private void Handler_OnRegisterResult(bool success)
        {
            Dispatcher.BeginInvoke(new Action((() =>
            {
                if (success)
                {
                    handler.BeginGetAdditionalInfo();
                    return;
                }

                MessageBox.Show("MsgRegisterFail".L(), "TitleInfo".L(), MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);

                // These re-enable the inputs that BtnRegister_OnClick disabled, so the user can
                // correct the serial and retry.
                btnRegister.IsEnabled = true;
                textSN.IsEnabled = true;
            })));
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            // Both events are detached before the tasks are aborted, so a late callback no longer
            // reaches this closing window.
            handler.OnRegisterResult -= Handler_OnRegisterResult;
            handler.OnAdditionalInfo -= Handler_OnAdditionalInfo;
            handler.AbortAllTask();
        }

        private void BtnRegister_OnClick(object sender, RoutedEventArgs e)
        {
            // The serial is upper-cased and trimmed, so " ab12 " is sent as "AB12". The inputs
            // stay disabled until OnRegisterResult reports back.
            handler.BeginRegister(textSN.Text.ToUpper().Trim());
            btnRegister.IsEnabled = false;
            textSN.IsEnabled = false;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
