/*
 * Undoes a step offset in one big-endian 16-bit sample field while a DAC-change flag is set. The
 * first flagged packet of either matching type records how far its sample jumped from the last
 * stored value. That jump is then subtracted from each matching packet's sample until the flag
 * clears.
 */
namespace SelreRex
{
    class DACArtifactRemover
    {
        bool glitch_on;
        bool was_glitch_on;
        int priorSampleValue;
        int lastSampleValue;
        int glitch_magnitude;
        int packetType1;
        int packetType2;
        int oMSB;
        int oLSB;

        public DACArtifactRemover(int _packetType1, int _packetType2, int _oMSB, int _oLSB)
        {
            packetType1 = _packetType1;
            packetType2 = _packetType2;
            oMSB = _oMSB;
            oLSB = _oLSB;
        }

        public void RemoveArtifacts(bool DAC_changed, byte[] buf, int packet_type)
        {
            if (DAC_changed)
            {
                glitch_on = true;
                if (!was_glitch_on)
                    priorSampleValue = lastSampleValue;
            }
            else
            {
                glitch_on = false;
            }

            if (packet_type == packetType1 || packet_type == packetType2)
            {
                if (glitch_on)
                {
                    if (!was_glitch_on)
                        glitch_magnitude = ((int)buf[oMSB] * 256 + buf[oLSB]) - priorSampleValue;

                    int sample = (int)buf[oMSB] * 256 + buf[oLSB];
                    sample -= glitch_magnitude;
                    buf[oMSB] = (byte)(sample >> 8);
                    buf[oLSB] = (byte)(sample & 255);
                }
                was_glitch_on = glitch_on;
                lastSampleValue = (int)buf[oMSB] * 256 + buf[oLSB];
            }
        }
    }
}
