/*
 * Settings window that edits an in-memory SettingModel read through ConfigIO and bound via
 * DataContext. Nothing is written until Save_OnClick validates the EIA byte substitutions, saves
 * the model, reloads Configs and closes. The isSaved flag is shared by the constructor's failure
 * path, Save_OnClick and OnClosing, and decides whether closing asks before discarding changes.
 * The other handlers edit workspace folders, word replacement rules and network devices directly
 * on DataModel's lists. After each authorization dialog, registration status is rechecked on a
 * background task and written back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyraZo.Data;
using CyraZo.Extensions;
using CyraZo.IO;
using CyraZo.Reporter;
using CyraZo.ViewModels;
using CyraZo.ViewModels.Device;
using Newtonsoft.Json;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;

namespace CyraZo
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// Left null when the config cannot be read; the constructor then returns early, so none of
        /// the handlers below can run against it.
        /// </summary>
        public SettingModel DataModel { get; set; }
        public Settings()
        {
            InitializeComponent();
            
            try
            {
                DataModel = ConfigIO.ReadConfig();
            }
            catch (Exception ex)
            {
                MessageBox.Show("MsgCanNotReadConfigsFile".L(),
                    "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
                // Marked saved so the Close below skips the discard-changes prompt in OnClosing. The
                // window closes once shown: closed here, the caller's ShowDialog would throw.
                isSaved = true;
                Loaded += (sender, args) => Close();
                return;
            }

            // This runs before DataContext is set, but the result is applied later on the
            // dispatcher, so DataModel only needs to be assigned by that point, and it already is.
            CheckRegistered();
            
            DataContext = this;

            //暫時關閉藍芽掃瞄
            tabBluetooth.IsEnabled = false;
            tabBluetooth.Opacity = 0.5;

        }

        #region BaseEvents
        /// <summary>
        /// True lets OnClosing close the window without a prompt. It is set after a successful save
        /// or a failed config read and is never reset.
        /// </summary>
        private bool isSaved;
        #endregion

        #region CommonEvents
        private void OnSettleClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            using (System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The button's Tag picks the slot. A Tag other than "1" to "5" matches no case
                    // in SetCustomWorkspace, so the chosen folder is silently dropped.
                    SetCustomWorkspace(btn.Tag.ToString(), folderBrowser.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Maps slot tags "1" to "5" onto CWork1 to CWork5; any other tag leaves the model
        /// unchanged.
        /// </summary>
        private void SetCustomWorkspace(string tag, string dir)
        {
            switch (tag)
            {
                case "1":
                    DataModel.CWork1 = dir;
                    break;
                case "2":
                    DataModel.CWork2 = dir;
                    break;
                case "3":
                    DataModel.CWork3 = dir;
                    break;
                case "4":
                    DataModel.CWork4 = dir;
                    break;
                case "5":
                    DataModel.CWork5 = dir;
                    break;
            }
        }

        private void ClearCustomWorkspace(object sender, RoutedEventArgs e)
        {
            // Uses the same Tag-to-slot mapping as SetCustomWorkspace; a cleared slot is set to
            // null, not to an empty string.
            string tag = ((Button)sender).Tag.ToString();

            switch (tag)
            {
                case "1":
                    DataModel.CWork1 = null;
                    break;
                case "2":
                    DataModel.CWork2 = null;
                    break;
                case "3":
                    DataModel.CWork3 = null;
                    break;
                case "4":
                    DataModel.CWork4 = null;
                    break;
                case "5":
                    DataModel.CWork5 = null;
                    break;
            }
        }

        #endregion

        #region AboutEvents

        private void CheckRegistered()
        {
            // The certificate check runs on a worker task. BeginInvoke moves the result back to
            // the dispatcher thread before it touches the bound model.
            Task.Factory.StartNew(() =>
            {
                var certStatus = new AuthorizationHandler();
                var checkCertValid = certStatus.CheckAuthorizationValid();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DataModel.IsRegistered = checkCertValid;
                }));
            });
        }

        private void RemoveAuthClick(object sender, RoutedEventArgs e)
        {
            var authHandler = new AuthorizationHandler();

            // For offline certificates only a message is shown; unregistering is not started.
            if (authHandler.GetCertType() == "offline_auth")
            {
                MessageBox.Show("MsgRemoveAuthOnlyExportCert".L(), "TitleInfo".L(), MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                if (MessageBox.Show("MsgConfirmToRemoveRegister".L(), "TitleInfo".L(),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // A new handler is subscribed on each click. The outcome arrives
                    // asynchronously in Handler_OnUnRegisterResult.
                    authHandler.OnUnRegisterResult += Handler_OnUnRegisterResult;
                    authHandler.BeginUnRegister();
                }
            }
        }

        /// <summary>
        /// Runs through the dispatcher because the result may be raised off the UI thread. On
        /// failure, IsRegistered stays true unless the user agrees to delete the authorization
        /// files directly.
        /// </summary>
        private void Handler_OnUnRegisterResult(bool success)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (success)
                {
                    DataModel.IsRegistered = false;
                    MessageBox.Show("MsgRemoveRegisterSuccess1".L(), "TitleInfo".L(), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    DataModel.IsRegistered = true;
                    if (MessageBox.Show("MsgRemoveRegisterFail".L(), "TitleInfo".L(),
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        new AuthorizationHandler().RemoveAuthFilesDirectly();
                        DataModel.IsRegistered = false;
                        MessageBox.Show("MsgRemoveRegisterSuccess2".L(), "TitleInfo".L(), MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
            }));
        }

        private void RegisterClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the registration window closes, so the status recheck sees
            // whatever it changed.
            new RegisterWindow(new AuthorizationHandler().GetSn())
                {Owner = this}.ShowDialog();
            CheckRegistered();
        }
        #endregion

        #region DeviceToolsEvents

        #region BluetoothEvents

        private void AddBluetoothListClick(object sender, RoutedEventArgs e)
        {
           
        }

        private void UncheckAllBluetooth(object sender, RoutedEventArgs e)
        {
        }

        private void RemoveSelectedDevices(object sender, RoutedEventArgs e)
        {
        }

        private void RemoveAllDevices(object sender, RoutedEventArgs e)
        {
           
        }

        #endregion

        #endregion

        #region WordReplacementEvent

        private void AddReplacementRuleClick(object sender, RoutedEventArgs e)
        {
            // The existing original words are passed so the dialog rejects a rule whose original
            // word is already listed; an accepted rule is added enabled.
            var tool = new WordReplacementEditTool(
                new HashSet<string>(
                    DataModel.WordReplacementList.Select(x => x.OriginWord)))
            {
                Owner = this
            };

            var result = tool.ShowDialog();
            if (result.HasValue && result.Value)
            {
                DataModel.WordReplacementList.Add(new ReplacementWordModel()
                {
                    IsChecked = true,
                    OriginWord = tool.OriginWord,
                    ReplacementWord = tool.ReplacementWord
                });
            }
        }

        private void EnableAllWordReplacementRulesClick(object sender, RoutedEventArgs e)
        {
            foreach (var word in DataModel.WordReplacementList)
            {
                word.IsChecked = true;
            }
        }

        private void DisableAllWordReplacementRuleClick(object sender, RoutedEventArgs e)
        {
            foreach (var word in DataModel.WordReplacementList)
            {
                word.IsChecked = false;
            }
        }

        private void RemoveSelectedReplacementRulesClick(object sender, RoutedEventArgs e)
        {
            // Relies on grid rows lining up with list indexes. With rows 1 and 3 selected, index 1
            // is removed first, the other row shifts to index 2 and becomes SelectedIndex, and the
            // loop ends at -1.
            while (dataGridWordReplacementList.SelectedIndex != -1)
            {
                DataModel.WordReplacementList.RemoveAt(dataGridWordReplacementList.SelectedIndex);
            }
        }

        private void ClearAllReplacementRulesClick(object sender, RoutedEventArgs e)
        {
            DataModel.WordReplacementList.Clear();
        }


        #endregion

        #region NetworkDevice

        private void NetworkDevice_AddNetworkDevice_Click(object sender, RoutedEventArgs e)
        {
            var tool = new AddNetworkDevice()
            {
                Owner = this
            };

            var result = tool.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // New entries use the IP as their display name and are always of type Server.
                DataModel.NetworkInfoList.Add(new NetworkInfo()
                {
                    IP = tool.IP,
                    Port = tool.Port,
                    CustomName = tool.IP,
                    NetworkType =Types.NetworkType.Server
                });
            }
        }

        private void NetworkDevice_RemoveSelectDevices_Click(object sender, RoutedEventArgs e)
        {
            // Besides the -1 check, the loop also stops when the selected index is not below the
            // list's Count, so RemoveAt is never given an out-of-range index.
            while (dataGridNetworkDeviceList.SelectedIndex >= 0 &&
                   dataGridNetworkDeviceList.SelectedIndex < DataModel.NetworkInfoList.Count)
            {
                DataModel.NetworkInfoList.RemoveAt(dataGridNetworkDeviceList.SelectedIndex);
            }
        }

        private void NetworkDevice_ClearList_Click(object sender, RoutedEventArgs e)
        {
             DataModel.NetworkInfoList.Clear();
        }

        private void NetworkDevice_Edit_Click(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree from the clicked element until it reaches the DataGridRow
            // holding it; if none is found, the loop runs out and nothing happens.
            for (var visual = sender as Visual; visual != null; visual = VisualTreeHelper.GetParent(visual) as Visual)
            {
                if (visual is DataGridRow)
                {
                    int index = ((DataGridRow) visual).GetIndex();
                    // A row index at or past Count (for example 3 in a three-item list) has no
                    // model item to edit, so the loop stops.
                    if (DataModel.NetworkInfoList.Count <= index)
                        break;
                    var item = DataModel.NetworkInfoList[index];

                    var tool = new AddNetworkDevice()
                    {
                        Owner = this,
                        IP = item.IP,
                        Port = item.Port,
                        IsEditMode = true
                    };

                    var result = tool.ShowDialog();
                    // A cancelled or closed dialog leaves the item untouched.
                    if (!result.HasValue || !result.Value)
                        break;

                    item.IP = tool.IP;
                    item.Port = tool.Port;

                    // The item has already been edited in place; writing it back puts the same
                    // instance into the same slot through the list's indexer.
                    DataModel.NetworkInfoList[index] = item;
                    break;

                }
            }
        }

        #endregion

        #region Privacy

        private void ButtonOfflineAuthClick(object sender, RoutedEventArgs e)
        {
            new OfflineAuthorization() {Owner = this}.ShowDialog();
            // Rechecked after the offline authorization window closes, since it may have changed
            // the certificate.
            CheckRegistered();
        }

        #endregion

        private void OnExportRecordsClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog folderBrowser =
                new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var fileName = ReporterLogger.SaveReportsTo(folderBrowser.SelectedPath);
                    // A null or empty name means no report file was produced, so nothing is shown.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        MessageBox.Show("已儲存檔案至\n" + fileName);
                    }
                }
            }
        }

        /// <summary>
        /// With unsaved changes, Cancel is set first. Answering anything but Yes returns with the
        /// close still cancelled; Yes falls through and clears Cancel.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!isSaved)
            {
                e.Cancel = true;
                if (MessageBox.Show("您變更的設定將不會儲存，是否要離開?", "確認", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            e.Cancel = false;
            base.OnClosing(e);
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            string errorMessage;
            if (!CheckSettingValidation(out errorMessage))
            {
                MessageBox.Show(errorMessage, "錯誤", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The order matters: Configs reloads from the file just written, and isSaved is set
            // before Close so OnClosing does not ask to discard.
            ConfigIO.SaveConfig(DataModel);

            Configs.ReloadConfig();

            isSaved = true;
            Close();
        }

        /// <summary>
        /// Each enabled EIA symbol's byte must be unique among the enabled symbols and must not
        /// already exist in the EIA table. The first symbol to use a byte claims it. A later
        /// enabled symbol with the same byte is reported. For example, if '[' and '*' both use 200,
        /// and 200 is not in the table, only "* =&gt; 200 (0xC8)" is listed.
        /// </summary>
        private bool CheckSettingValidation(out string errorMessage)
        {
            try
            {
                var used = new HashSet<byte>();
                var exists = new Dictionary<char, byte>();


                Action<char, byte> addExistsFunc = (c, b) =>
                {
                    // When a byte is a duplicate, the early return skips the table check, so a
                    // symbol is never added to exists twice; each call uses a distinct symbol, so
                    // Add never gets a duplicate key.
                    if (!used.Contains(b))
                        used.Add(b);
                    else
                    {
                        exists.Add(c, b);
                        return;
                    }

                    if (b.IsExistsInEIA())
                        exists.Add(c, b);
                };
                
                if (DataModel.EIA_Enable_Left_Brackets)
                    addExistsFunc('[', DataModel.EIA_Byte_Left_Brackets);
                if (DataModel.EIA_Enable_Right_Brackets)
                    addExistsFunc(']', DataModel.EIA_Byte_Right_Brackets);
                if (DataModel.EIA_Enable_Star)
                    addExistsFunc('*', DataModel.EIA_Byte_Star);
                if (DataModel.EIA_Enable_Equal)
                    addExistsFunc('=', DataModel.EIA_Byte_Equal);
                if (DataModel.EIA_Enable_Colon)
                    addExistsFunc(':', DataModel.EIA_Byte_Colon);
                if (DataModel.EIA_Enable_Dollar)
                    addExistsFunc('$', DataModel.EIA_Byte_Dollar);
                if (DataModel.EIA_Enable_Exclamation)
                    addExistsFunc('!', DataModel.EIA_Byte_Exclamation);

                // Each conflicting symbol is listed with its byte in decimal and hex, one per
                // line.
                if (exists.Count > 0)
                {
                    errorMessage = "以下EIA替換的數值與現有的發生重複：\n";
                    errorMessage += string.Join("\n",
                        exists.Select(x => $"{x.Key} => {x.Value} (0x{x.Value:X})"));
                    return false;
                }

            }
            catch (Exception err)
            {
                // Any exception thrown while checking, including from IsExistsInEIA, is turned
                // into a validation failure instead of reaching the click handler.
                errorMessage = "EIA替換設定發生錯誤\n" + err.Message;
                return false;
            }

            // On success the out message is empty, never null.
            errorMessage = string.Empty;
            return true;
        }

        private void AuthHelper_OnClick(object sender, RoutedEventArgs e)
        {
            new AuthInfoDialog() {Owner = this}.ShowDialog();
            // Rechecked after the authorization info dialog closes, in case its contents changed
            // the registration status.
            CheckRegistered();
        }
    }
}
