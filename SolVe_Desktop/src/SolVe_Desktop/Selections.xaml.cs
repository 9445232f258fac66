/*
 * Lists strings one per row; Display binds the given list and shows the window without blocking,
 * and the button closes it.
 */
using System.Collections.Generic;
using System.Windows;

namespace SolVe_Desktop
{
    public partial class Selections : Window
    {
        public Selections()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the lines, one per row.
        /// </summary>
        public void Display(List<string> lines)
        {
            SelectionsListBox.ItemsSource = lines;
            Show();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
