/// <summary>
/// Holds raw and read byte buffers, a hardware time, a dongle version byte and an rssi byte.
/// </summary>
public class TimedAsyncObject
{
    public byte[] rawdata;
    public ulong hardwareTime;
    public byte[] readData;
    public byte dongle_version;
    public byte rssi;
}
