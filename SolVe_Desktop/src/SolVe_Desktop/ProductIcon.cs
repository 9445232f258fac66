/*
 * Builds a product tile: a bold 14-point title above a wrapping description, each in its given
 * brush, in a StackPanel with a 4-pixel margin. The package constructor leaves the layout to the
 * display-only one and adds the package and the consistency flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolVe_Product_Package;

namespace SolVe_Desktop
{
    /// <summary>
    /// A product in ProductList's list boxes: its title over its description, each in the brush
    /// given. An inactive icon is disabled.
    /// </summary>
    public class ProductIcon : UserControl
    {
        public ProductIcon(string title, Package package, Brush titleBrush, string description, Brush descriptionBrush, bool consistent)
            : this(title, titleBrush, descriptionBrush, description)
        {
            Package = package;
            Consistent = consistent;
        }

        /// <summary>
        /// Used alone, this constructor leaves Package null and Consistent false.
        /// </summary>
        public ProductIcon(string title, Brush titleBrush, Brush descriptionBrush, string description)
        {
            Title = title;
            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = title, Foreground = titleBrush, FontWeight = FontWeights.Bold, FontSize = 14 });
            panel.Children.Add(new TextBlock { Text = description, Foreground = descriptionBrush, TextWrapping = TextWrapping.Wrap });
            Content = panel;
        }

        public string Title { get; }

        public bool Consistent { get; }

        public Package Package { get; }

        /// <summary>
        /// Keeps no state of its own: Active reads and writes IsEnabled.
        /// </summary>
        public bool Active
        {
            get { return IsEnabled; }
            set { IsEnabled = value; }
        }
    }
}
