/*
 * A marker spanning seconds sec_x1 to sec_x2, drawn in a color with an optional label.
 */
using System.Windows.Media;

namespace BrimeZo
{
    public class Marker
    {
        public Color color = Colors.White;
        public double sec_x1;
        public double sec_x2;
        public string label;
    }
}
