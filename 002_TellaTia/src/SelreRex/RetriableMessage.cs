/*
 * Holds one pending command for RetriableMessageClient: its id, payload and retry settings.
 * TriggerComplete raises the OnComplete event, when anything is subscribed, once a matching reply
 * arrives.
 */
using System;

namespace SelreRex
{
    public class RetriableMessage
    {
        public delegate void CallBack(bool isAck, byte[] reply, string debuginfo);

        public byte id;
        public byte retries;
        public byte[] payload;

        public int burst;


        public DateTime? lastsend;

        public void TriggerComplete(bool isAck, byte[] reply, string debuginfo)
        {
            if (OnComplete != null)
            {
                OnComplete(isAck, reply, debuginfo);
            }
        }

        public int retry_ms = 1000;

        public event CallBack OnComplete;
    }

    public class MessageCreationResult
    {
        public byte id;
        public string command_sent;
    }
}
