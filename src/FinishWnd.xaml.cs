using System.Windows;

namespace FlashTBT_100
{
    /// <summary>
    /// Asks whether to restart Windows after a successful flash: Restart gives true, Later false.
    /// </summary>
    public partial class FinishWnd : Window
    {
        public FinishWnd()
        {
            InitializeComponent();
        }

        private void btn_Restart_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
