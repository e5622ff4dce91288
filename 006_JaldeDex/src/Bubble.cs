/*
 * Plain holder for a detected bubble's span, area, width, height, correlation.
 */
namespace JaldeDex
{
    public class Bubble
    {
        public int x1;
        public int x2;
        public double area;
        public int width;
        public double height;
        public double corr;
    }
}
