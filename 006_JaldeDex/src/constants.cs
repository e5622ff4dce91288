/*
 * Holds fs, 256 samples per second, used across the analysis.
 */
namespace JaldeDex
{
    public class constants
    {
        public const int fs = 256;
    }
}
