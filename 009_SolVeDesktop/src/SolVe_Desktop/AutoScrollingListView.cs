using System.Collections.Specialized;
using System.Windows.Controls;

namespace SolVe_Desktop
{
    /// <summary>
    /// A ListView that keeps its newest item in view.
    /// </summary>
    public class AutoScrollingListView : ListView
    {
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.Action == NotifyCollectionChangedAction.Add && Items.Count > 0)
            {
                ScrollIntoView(Items[Items.Count - 1]);
            }
        }
    }
}
