/*
 * Window that lets the user pick files, a folder or a save path, either freely or starting in one
 * of five workspace directories from the shared settings model. A button click goes to
 * OpenSelector, which picks a Windows Forms dialog from the mode flags. Its boolean outcome
 * becomes DialogResult, and the chosen paths land in the public result fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyraZo.Data;
using CyraZo.ViewModels;
using Microsoft.Win32;

namespace CyraZo
{
  /// <summary>
  /// DialogOpenFileOrDirectory.xaml 的互動邏輯
  /// </summary>
  public partial class DialogOpenFileOrDirectory : Window
  {
    /// <summary>
    /// Filled by OpenFiles or SaveFile on OK. It is left untouched when the user cancels or when
    /// directory mode runs.
    /// </summary>
    public string[] ResultPathList;
    /// <summary>
    /// Filled only by OpenDirectory on OK.
    /// </summary>
    public string ResultDirectory;

    SettingModel Settings { get; }

    /// <summary>
    /// Callers set these flags before showing the window. A false IsReadMode selects the save
    /// dialog and overrides the other two flags.
    /// </summary>
    public bool IsReadMode = true;
    public bool SelectFileMode = true;
    public bool MultiSelect = true;
    public DialogOpenFileOrDirectory()
    {
      InitializeComponent();
      // Settings and the binding context both point at the same Configs.SettingModel instance, so
      // the workspace buttons and their start paths come from one source.
      Settings = Configs.SettingModel;
      DataContext = Configs.SettingModel;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
      // Each workspace button passes its matching settings path as the start directory. An
      // unrecognised sender counts as cancelled.
      if (sender.Equals(btnCustomOpen)) {
        DialogResult = OpenSelector();
      } else if (sender.Equals(btnWorkspace1)) {
        DialogResult = OpenSelector(Settings.CWork1);
      } else if (sender.Equals(btnWorkspace2)) {
        DialogResult = OpenSelector(Settings.CWork2);
      } else if (sender.Equals(btnWorkspace3)) {
        DialogResult = OpenSelector(Settings.CWork3);
      } else if (sender.Equals(btnWorkspace4)) {
        DialogResult = OpenSelector(Settings.CWork4);
      } else if (sender.Equals(btnWorkspace5)) {
        DialogResult = OpenSelector(Settings.CWork5);
      } else {
        DialogResult = false;
      }
      this.Close();
    }

    /// <summary>
    /// Example: IsReadMode true with SelectFileMode false opens the folder browser. IsReadMode
    /// false opens the save dialog whatever the other flags hold.
    /// </summary>
    private bool OpenSelector(string initialDir = null)
    {
      if (IsReadMode) {
        if (SelectFileMode) {
          return this.OpenFiles(initialDir);
        } else {
          return this.OpenDirectory(initialDir);
        }
      } else {
        // Resetting the flags leaves them describing a single-file selection after the save dialog
        // has run.
        this.MultiSelect = false;
        this.SelectFileMode = true;
        return this.SaveFile(initialDir);
      }
    }

    private bool OpenFiles(string initialDir)
    {
      var openFileDialog = new global::System.Windows.Forms.OpenFileDialog();
      openFileDialog.Multiselect = this.MultiSelect;
      openFileDialog.CheckFileExists = true;
      openFileDialog.RestoreDirectory = true;
      // A null start directory keeps the dialog's default. RestoreDirectory puts the process
      // current directory back after the dialog closes.
      if (initialDir != null) openFileDialog.InitialDirectory = initialDir;
      if (openFileDialog.ShowDialog() == global::System.Windows.Forms.DialogResult.OK) {
        this.ResultPathList = openFileDialog.FileNames;
        return true;
      }

      return false;
    }

    private bool SaveFile(string initialDir)
    {
      var saveFileDialog = new global::System.Windows.Forms.SaveFileDialog();
      saveFileDialog.RestoreDirectory = true;
      saveFileDialog.Filter = "自訂副檔名 (*.*)|*.*|純文字 (*.txt)|*.txt|NC程式碼 (*.nc)|*.nc|資料檔 (*.dat)|*.dat";
      if (initialDir != null) saveFileDialog.InitialDirectory = initialDir;
      if (saveFileDialog.ShowDialog() == global::System.Windows.Forms.DialogResult.OK) {
        // The save result goes into the same array field as OpenFiles, here holding the one chosen
        // path.
        this.ResultPathList = saveFileDialog.FileNames;
        return true;
      }

      return false;
    }

    private bool OpenDirectory(string initialDir)
    {
      // The using block disposes the folder browser. SelectedPath also serves as the starting
      // folder when a workspace was chosen.
      using (var dialog = new global::System.Windows.Forms.FolderBrowserDialog()) {
        if (initialDir != null) dialog.SelectedPath = initialDir;
        if (dialog.ShowDialog() == global::System.Windows.Forms.DialogResult.OK) {
          this.ResultDirectory = dialog.SelectedPath;
          return true;
        }
      }

      return false;
    }
  }
}
