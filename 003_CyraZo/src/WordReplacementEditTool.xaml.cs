/*
 * Modal dialog that binds to its own OriginWord and ReplacementWord properties and returns
 * DialogResult true only when both are non-blank and OriginWord is not already among the keys the
 * caller passed in.
 */
using System.Collections.Generic;
using System.Windows;
using CyraZo.Extensions;

namespace CyraZo
{
    /// <summary>
    /// Interaction logic for WordReplacementEditTool.xaml
    /// </summary>
    public partial class WordReplacementEditTool : Window
    {
        private readonly HashSet<string> _existsKeys;
        public string OriginWord { get; set; }
        public string ReplacementWord { get; set; }
        public WordReplacementEditTool(HashSet<string> existsKeys = null)
        {
            // A null set turns off the duplicate check; when a set is given, lookups use whatever
            // comparer the caller built it with.
            _existsKeys = existsKeys;
            InitializeComponent();
            DataContext = this;
        }

        private void Confirm(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(OriginWord) ||
                string.IsNullOrWhiteSpace(ReplacementWord))
            {
                MessageBox.Show("MsgCanNotReplaceEmptyText".L(), "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (_existsKeys != null && _existsKeys.Contains(OriginWord))
            {
                MessageBox.Show(string.Format("MsgTextReplaceRulesExists".L(), OriginWord)
                    , "TitleError".L(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
