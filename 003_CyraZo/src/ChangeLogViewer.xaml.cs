/*
 * Window that appends the change log text from the project resources into textDetail once its XAML
 * components exist.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyraZo
{
    /// <summary>
    /// ChangeLogViewer.xaml 的互動邏輯
    /// </summary>
    public partial class ChangeLogViewer : Window
    {
        public ChangeLogViewer()
        {
            InitializeComponent();
            textDetail.AppendText(Properties.Resources.ChangeLog);
        }
    }
}
