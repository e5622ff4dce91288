/*
 * Holds start, end and correlation returned by BubbleCorrelationEnvelope.
 */
namespace JaldeDex
{
    public class BubbleCorrelation
    {
        public int spos;
        public int epos;
        public double corr;
    }
}
