/*
 * Declares two enumerations: the three attribute kinds and five data formats.
 */
namespace TellaTia
{
    public enum AttributeType
    {
        Service,
        Characteristic,
        Descriptor
    }

    public enum DataFormat
    {
        ASCII,
        UTF8,
        Dec,
        Hex,
        Bin
    }
}
