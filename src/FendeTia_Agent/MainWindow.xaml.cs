/*
 * Code-behind for the agent's main WPF window; its constructor only loads the content defined in
 * XAML.
 */
using System.Windows;

namespace Lorvolin.LuminousPlanner.Agent
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
