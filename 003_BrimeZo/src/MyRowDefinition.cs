/*
 * A grid row that can be hidden through the bindable IsHidden property. Setting it true saves the
 * current Height and collapses the row to zero star. Setting it false restores the saved height.
 * The row is its own DataContext, so bindings declared on it resolve against itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrimeZo
{
    public class MyRowDefinition : RowDefinition
    {
        private GridLength _height;

        public MyRowDefinition()
        {
            this.DataContext = this;
        }

        /// <summary>
        /// The change callback only runs when the value actually changes. The default false
        /// therefore triggers nothing until the property is first set to true.
        /// </summary>
        public static readonly DependencyProperty IsHiddenProperty =
            DependencyProperty.Register("IsHidden", typeof(bool), typeof(MyRowDefinition),
            new PropertyMetadata(false, Changed));

        public bool IsHidden
        {
            get
            {
                return (bool)GetValue(IsHiddenProperty);
            }
            set
            {
                SetValue(IsHiddenProperty, value);
            }
        }

        public static void Changed(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MyRowDefinition).Toggle((bool)e.NewValue);
        }

        public void Toggle(bool isHidden)
        {
            if (isHidden)
            {
                // The height saved here is what a later un-hide restores.
                _height = Height;
                Height = new GridLength(0, GridUnitType.Star);
            }
            else
            {
                Height = _height;
            }
        }

    }
}
