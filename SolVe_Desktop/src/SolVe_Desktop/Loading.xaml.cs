/*
 * A simple window whose only behavior is replacing its LoadingMenu content with a given message.
 */
using System.Windows;

namespace SolVe_Desktop
{
    public partial class Loading : Window
    {
        public Loading()
        {
            InitializeComponent();
        }

        public void SetMessage(string message)
        {
            LoadingMenu.Content = message;
        }
    }
}
