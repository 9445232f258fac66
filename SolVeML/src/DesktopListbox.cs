/*
 * A WPF list box whose items come from an observable collection of ListboxItem objects. Items
 * added to or removed from ListBoxItems show up in the list.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Forms;

namespace SolVeML
{
    public class DesktopListBox : System.Windows.Controls.ListBox
    {
        public ObservableCollection<ListboxItem> ListBoxItems { get; set; }

        public DesktopListBox()
        {
            ListBoxItems = new ObservableCollection<ListboxItem>();
            // Binding happens once here. Assigning a new collection to ListBoxItems later does not
            // update ItemsSource.
            ItemsSource = ListBoxItems;
        }

    }
}
