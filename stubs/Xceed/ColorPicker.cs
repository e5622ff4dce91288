// Stand-in for Xceed's Extended WPF Toolkit ColorPicker (not served here): a drop-down of the named WPF colours whose
// SelectedColor is the chosen one.
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ComboBox
    {
        public ColorPicker()
        {
            foreach (var p in typeof(Colors).GetProperties())
                Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.GetValue(null), Background = new SolidColorBrush((Color)p.GetValue(null)) });
        }

        public Color? SelectedColor
        {
            get { return (SelectedItem as ComboBoxItem)?.Tag as Color?; }
            set
            {
                var item = Items.Cast<ComboBoxItem>().FirstOrDefault(i => (Color)i.Tag == value);
                if (item == null && value.HasValue)
                    Items.Add(item = new ComboBoxItem { Content = value.ToString(), Tag = value.Value, Background = new SolidColorBrush(value.Value) });
                SelectedItem = item;
            }
        }
    }
}
