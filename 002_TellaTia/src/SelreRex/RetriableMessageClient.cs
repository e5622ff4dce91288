/*
 * Sends byte commands as text lines over an AsyncClient and matches the replies back to callers.
 * CreateRetriableMessage takes an id from a per-mode counter, records the message in the live or
 * idle pending list, and sends a SENDBYTES line carrying retries, id, retry interval and a hex
 * payload. AsyncClient_MessageReceived parses ACK and NACK lines, finds pending entries by mode
 * and id, runs their callbacks and drops them. SetClientObject must be called first; without a
 * client, CreateRetriableMessage and StopMessageRetry return null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelreRex
{
    public class RetriableMessageClient
    {
        /// <summary>
        /// Raised by GetSlot_callback with either success and the slot text, or failure and one of
        /// TIMEOUT, NOMEDIA, MEDIAFULL or UNKNOWN. It is static, so every client instance reports
        /// to the same subscribers.
        /// </summary>
        public delegate void SlotResultHandler(bool success, string error, string slotn);
        public static event SlotResultHandler ReceivedSlotResult;

        private AsyncClient socketClient;

        public RetriableMessageClient()
        {
        }

        /// <summary>
        /// Pending messages, one list per mode. Ids are unique only within a list, because the two
        /// counters produce overlapping values.
        /// </summary>
        List<RetriableMessage> LiveMessages = new List<RetriableMessage>();
        List<RetriableMessage> IdleMessages = new List<RetriableMessage>();

        /// <summary>
        /// Sends a CHANNELSEND line at once, ended by a bare newline. No pending entry is created,
        /// so no reply is matched and no callback runs.
        /// </summary>
        public void SendNowOnChannel(int id, int channel, int reps, byte[] buffer)
        {
            string msg_str = "CHANNELSEND " + channel.ToString() + " " + id.ToString() + " " + reps.ToString() + " " + 
                BitConverter.ToString(buffer) + "\n";

            socketClient.Send(msg_str, false);
        }

        /// <summary>
        /// Each call subscribes AsyncClient_MessageReceived to the given client's MessageReceived
        /// event. Replies are matched only for clients set through here.
        /// </summary>
        public void SetClientObject(AsyncClient ac)
        {
            if (socketClient != null)
            {
                socketClient = null;
            }

            socketClient = ac;
            socketClient.MessageReceived+=new AsyncClient.GenericStringHandler(AsyncClient_MessageReceived);
        }

        /// <summary>
        /// Parses the dash-separated form produced by BitConverter.ToString; e.g. "0A-FF" gives
        /// {0x0A, 0xFF}. A token that is not hex makes Convert.ToByte throw.
        /// </summary>
        public static byte[] HexToBytes(string the_string)
        {
            char delim = '-';

            string[] split = the_string.Split(delim);

            byte[] ret = new byte[split.Length];
            for (int i = 0; i < split.Length; i++)
            {
                ret[i] = Convert.ToByte(split[i], 16);
            }
            return ret;
        }

        /// <summary>
        /// A received chunk may hold several lines, and each is handled on its own. The expected
        /// form is TYPE id [HEXBYTES], and any line whose first word is not one of the four reply
        /// types is ignored.
        /// </summary>
        private void AsyncClient_MessageReceived(AsyncClient a, string msg)
        {
            string[] crlf = { "\r\n", "\r", "\n", "\n\r" };

            string[] linearray = msg.Split(crlf, StringSplitOptions.None);

            foreach (string l in linearray)
            {
                string[] args = l.Split(' ');

                bool? reply_success = null;
                bool isLive = false;
                byte[] return_bytes = null;

                if (args[0] == "IDLEMODE_ACKBYTES")
                {
                    reply_success = true;
                    isLive = false;

                    // Reply bytes are optional: a third token that is missing or empty leaves
                    // return_bytes null.
                    if (args.Length > 2)
                    {
                        if (args[2].Length > 0)
                        {
                            return_bytes = HexToBytes(args[2]);
                        }
                    }
                }
                if (args[0] == "IDLEMODE_NACKBYTES")
                {
                    reply_success = false;
                    isLive = false;
                }
                if (args[0] == "LIVEMODE_ACKBYTES")
                {
                    reply_success = true;
                    isLive = true;

                    if (args.Length > 2)
                    {
                        if (args[2].Length > 0)
                        {
                            return_bytes = HexToBytes(args[2]);
                        }
                    }
                }
                if (args[0] == "LIVEMODE_NACKBYTES")
                {
                    reply_success = false;
                    isLive = true;
                }

                if (reply_success != null)
                {
                    //reply and corresponding retry argument
                    List<RetriableMessage> messages_to_use = this.LiveMessages;
                    if (!isLive)
                        messages_to_use = this.IdleMessages;


                    // A non-numeric id makes short.Parse throw out of this handler, and the
                    // remaining lines of the chunk are not processed.
                    int id = short.Parse(args[1]);

                    // Every entry with this id is completed and removed, not just the first; i--
                    // keeps the index on the element that slid into the removed slot. A NACK also
                    // runs the callback, with isAck false and no reply bytes.
                    for (int i = 0; i < messages_to_use.Count; i++)
                    {
                        if (messages_to_use[i].id == id)
                        {
                            //call onComplete
                            messages_to_use[i].TriggerComplete(reply_success.Value, return_bytes, l);

                            try
                            {
                                messages_to_use.RemoveAt(i);
                                i--;
                            }
                            catch (ArgumentOutOfRangeException argh)
                            {

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both counters start at 0, so the first id handed out in each mode is 1.
        /// </summary>
        byte liveMessageCounter;

        byte idleMessageCounter;

        //get the next message in sequence to send. live counter is only 6 bits because of dongle restrictions
        byte GetNextMessageNumber(bool IsLive)
        {
            // Increments and then wraps. Live ids run 1..63 and then 0 (63+1 = 64, 64 % 64 = 0).
            // Idle ids run 1..254 and then 0, because 254+1 = 255 and 255 % 255 = 0, so 255 is
            // never used.
            if (IsLive)
            {
                liveMessageCounter++;

                liveMessageCounter = (byte)(liveMessageCounter % 64);

                return (byte)liveMessageCounter;
            }
            else //is message
            {
                idleMessageCounter++;

                idleMessageCounter = (byte)(idleMessageCounter % 255);

                return (byte)idleMessageCounter;
            }
        }

        /// <summary>
        /// Returns null without using up an id when no client is set; otherwise returns the id and
        /// the exact command text. Example: IdleMode_BeginSDRecord with id 3 sends
        /// "IDLEMODE_SENDBYTES 1 3 1000 20 05" followed by CRLF.
        /// </summary>
        public MessageCreationResult CreateRetriableMessage(bool IsLive, byte retries, int retry_ms, 
            byte[] msg, int burst, RetriableMessage.CallBack callbackfn)
        {
            if (socketClient == null)
            {
                return null;
            }

            byte id = GetNextMessageNumber(IsLive);

            RetriableMessage r = new RetriableMessage();
            r.id = id;
            r.payload = msg;
            r.retries = retries;
            r.retry_ms = retry_ms;

            if (IsLive)
            {
                // The live-mode burst rejection throws after the counter has already advanced, so
                // that id is skipped.
                if (burst > 0)
                {
                    throw new InvalidOperationException("Bursts n/a in this mode");
                }
            }
            else
            {
                r.burst = burst;
            }


            if (callbackfn != null)
                r.OnComplete += callbackfn; //bind 

            string bytes = BitConverter.ToString(msg);

            string cmdtype = "";

            if (IsLive)
                cmdtype = "LIVEMODE_SENDBYTES";
            else
                cmdtype = "IDLEMODE_SENDBYTES";

            string msgtosend = "";

            msgtosend += cmdtype + " " + retries.ToString() + " " + id.ToString() + " " + retry_ms.ToString() ;

            // Only idle commands carry the burst field; live commands have one field fewer before
            // the payload.
            if (!IsLive)
            {
                msgtosend += " " + burst.ToString();
            }
            
            msgtosend += " " + bytes + "\r\n";

            // The entry is stored before sending, so a reply that arrives quickly can already find
            // it.
            if (IsLive)
            {
                LiveMessages.Add(r);
            }
            else
                IdleMessages.Add(r);

            socketClient.Send(msgtosend, false);

            MessageCreationResult result = new MessageCreationResult();
            result.id = id;
            result.command_sent = msgtosend;

            return result;

        }


        /// <summary>
        /// Sent without a pending entry, and its reply is not one of the four types
        /// AsyncClient_MessageReceived handles.
        /// </summary>
        public void QueryDongleStatus()
        {
           socketClient.Send("QUERYDONGLE" + "\r\n", false);
        }

        public void LiveMode_Dongle_CancelSend()
        {
            socketClient.Send("LIVEMODE_CANCELSEND" + "\r\n", false);
        }

        /// <summary>
        /// Runs on any completion of the go-to-idle command, ACK or NACK. It then asks the other
        /// end to cancel its live-mode sending.
        /// </summary>
        void GoToIdle_callback(bool success, byte[] reply, string debuginfo)
        {
            //cancel live mode messages when our live mode packet is sent.
           LiveMode_Dongle_CancelSend();
        }

        /// <summary>
        /// First payload byte, selecting the live-mode command. These values overlap the idle codes
        /// below; the mode is told apart by the LIVEMODE or IDLEMODE command word, not by this
        /// byte.
        /// </summary>
        public const byte LIVECMD_GOTOIDLE = 0x00;
        public const byte LIVECMD_IMPMETER = 0x01;
        public const byte LIVECMD_LIGHTTEST = 0x02;
        public const byte LIVECMD_VIBRATE = 0x03;
        public const byte LIVECMD_FLASHLEDS = 0x04;
        public const byte LIVECMD_SETLEDS = 0x05;
        public const byte LIVECMD_CUSTOMSOUND = 0x06;
        public const byte LIVECMD_STROBELEDS = 0x07;


        public const byte IDLECMD_STARTRFACQUISITION = 0x00;
        public const byte IDLECMD_STARTRFACQUISITION_FHSS = 0x01;
        public const byte IDLECMD_GETFREESLOT = 0x04;
        public const byte IDLECMD_BEGINSDRECORD = 0x05;

        /// <summary>
        /// Translates the GETFREESLOT reply, and a NACK is reported as TIMEOUT. One byte 0x0A gives
        /// NOMEDIA and two bytes 00 60 give MEDIAFULL. Four bytes 00 00 x y give success, with x
        /// and y read as two ASCII characters. Anything else, including a null reply, gives
        /// UNKNOWN. Nothing runs when ReceivedSlotResult has no subscribers.
        /// </summary>
        void GetSlot_callback(bool isAck, byte[] reply, string debuginfo)
        {
            if (ReceivedSlotResult != null)
            {
                if (!isAck)
                {
                    ReceivedSlotResult(false, "TIMEOUT", "");
                }
                else
                {
                    bool receivedValidReply = false;
                    if (reply == null)
                        reply = new byte[0];
                    if (reply.Length == 1)
                    {
                        if (reply[0] == 0x0A)
                        {
                            ReceivedSlotResult(false, "NOMEDIA", "");
                            receivedValidReply = true;
                        }
                    }
                    else if (reply.Length == 2)
                    {
                        if (reply[0] == 0x00 && reply[1] == 0x60)
                        {
                            ReceivedSlotResult(false, "MEDIAFULL", "");
                            receivedValidReply = true;
                        }
                    }
                    else if (reply.Length == 4)
                    {
                        if(reply[0] == 0x00 && reply[1] == 0x00)
                        {
                            byte[] slotn = new byte[] { reply[2], reply[3] };
                            string slotnstr = Encoding.ASCII.GetString(slotn);

                            ReceivedSlotResult(true, "", slotnstr);
                            receivedValidReply = true;
                        }
                    }

                    if (!receivedValidReply)
                        ReceivedSlotResult(false, "UNKNOWN", "");

                }
            }
        }

        public void IdleMode_StartRFAcquisition()
        {
            DateTime dnow = DateTime.Now;

            // The payload is the command byte followed by the current local time: year minus 1980,
            // month, day, hour, minute, and second times 4. Second 59 gives 236, still within a
            // byte.
            CreateRetriableMessage(false, 1, 900,
                  new byte[] { 
                      IDLECMD_STARTRFACQUISITION,
                      (byte)(dnow.Year - 1980),
                      (byte)(dnow.Month),
                      (byte)(dnow.Day),
                      (byte)(dnow.Hour),
                      (byte)(dnow.Minute), //0-59
                      ((byte)(dnow.Second * 4)) //0-59, 0.25s per second
                  },
            0,
            null
            );

        }

        public void IdleMode_GetSlot()
        {
            DateTime dnow = DateTime.Now;

            // Uses the same time stamp as IdleMode_StartRFAcquisition, but with 5 retries 700 ms
            // apart, and GetSlot_callback reports the outcome through ReceivedSlotResult.
            CreateRetriableMessage(false, 5, 700,
                  new byte[] { 
                      IDLECMD_GETFREESLOT,
                      (byte)(dnow.Year - 1980),
                      (byte)(dnow.Month),
                      (byte)(dnow.Day),
                      (byte)(dnow.Hour),
                      (byte)(dnow.Minute), //0-59
                      ((byte)(dnow.Second * 4)) //0-59, 0.25s per second
                  },
            0,
            GetSlot_callback
            );
        }

        public void IdleMode_BeginSDRecord()
        {
            // An idle command with burst 20; bursts are accepted only in idle mode.
            CreateRetriableMessage(false, 1, 1000,
                  new byte[] { 
                      IDLECMD_BEGINSDRECORD
                  },
            20,
            null
            );
        }

        public void LiveMode_GoToIdle()
        {
            CreateRetriableMessage(true, 5, 500,
                   new byte[] { 
                      LIVECMD_GOTOIDLE
                  },
            0,
            new RetriableMessage.CallBack(GoToIdle_callback)
            );

        }

        public void LiveMode_LightTest()
        {
            // The live commands in this class use 15 retries 111 ms apart, except
            // LiveMode_GoToIdle.
            CreateRetriableMessage(true, 15, 111,
                   new byte[] { 
                      LIVECMD_LIGHTTEST
                  },
            0,
            null
            );
        }

        public void LiveMode_Vibrate(byte n, RetriableMessage.CallBack callback)
        {
            CreateRetriableMessage(true, 15, 111,
                   new byte[] { 
                      LIVECMD_VIBRATE,
                      n
                  },
            0,
            callback
            );
        }

        /// <summary>
        /// The payload is the command byte and then the thirteen byte arguments in parameter order.
        /// When reps is 0 nothing is sent and the callback never runs.
        /// </summary>
        public void LiveMode_FlashLEDS(byte r, byte g, byte b, byte r2, byte g2, byte b2, byte pwm1, byte pwm2, byte t1, byte t2, byte reps, byte vib, byte alt, RetriableMessage.CallBack callback)
        {
            //dev, r, g, b, r2, g2, b2, t1, t2, n
            if (reps > 0)
            {
                CreateRetriableMessage(true, 15, 111,
                       new byte[] { 
                      LIVECMD_FLASHLEDS,
                      r,g,b,r2,g2,b2,pwm1,pwm2,t1,t2,reps,vib,alt
                  },
                0,
                callback
                );
            }

        }

        /// <summary>
        /// Same layout and reps check as LiveMode_FlashLEDS, with only the command byte changed.
        /// </summary>
        public void LiveMode_StrobeLEDS(byte r, byte g, byte b, byte r2, byte g2, byte b2, byte pwm1, byte pwm2, byte t1, byte t2, byte reps, byte vib, byte alt, RetriableMessage.CallBack callback)
        {
            //dev, r, g, b, r2, g2, b2, t1, t2, n
            if (reps > 0)
            {
                CreateRetriableMessage(true, 15, 111,
                       new byte[] { 
                      LIVECMD_STROBELEDS,
                      r,g,b,r2,g2,b2,pwm1,pwm2,t1,t2,reps,vib,alt
                  },
                0,
                callback
                );
            }

        }

        /// <summary>
        /// Each int argument is split big-endian into two bytes, keeping only its low 16 bits; e.g.
        /// 300 becomes 0x01, 0x2C. Returns the message id, or -1 when no client is set.
        /// </summary>
        public int LiveMode_CustomSound(int c1, byte i1, int c2, byte i2, int c3, byte i3, int c4, byte i4, byte reps, RetriableMessage.CallBack callback)
        {
            //6	byte
            //cid_hi	byte
            //cid_lo	byte
            //interval_1	byte
            //cid_hi	byte
            //cid_lo	byte
            //interval_2	byte
            //cid_hi	byte
            //cid_lo	byte
            //interval_3	byte
            //cid_hi	byte
            //cid_lo	byte
            //interval_4	byte
            //reps	byte            

            byte c1_h = (byte)(c1 >> 8);
            byte c1_l = (byte)(c1 & 0xFF);

            byte c2_h = (byte)(c2 >> 8);
            byte c2_l = (byte)(c2 & 0xFF);

            byte c3_h = (byte)(c3 >> 8);
            byte c3_l = (byte)(c3 & 0xFF);

            byte c4_h = (byte)(c4 >> 8);
            byte c4_l = (byte)(c4 & 0xFF);

            return CreateRetriableMessage(true, 15, 111,
                    new byte[] { 
                      LIVECMD_CUSTOMSOUND,
                       c1_h, c1_l, i1, c2_h, c2_l, i2, c3_h, c3_l, i3, c4_h, c4_l, i4, reps,
                      
                  },
            0,
                    callback
            )?.id ?? -1;
        }

        public void LiveMode_SetLEDS(byte r, byte g, byte b, byte r2, byte g2, byte b2, byte pwm1, byte pwm2, RetriableMessage.CallBack callback)
        {
            CreateRetriableMessage(true, 15, 111,
                   new byte[] { 
                      LIVECMD_SETLEDS,
                      r,g,b,r2,g2,b2,pwm1,pwm2
                  },
            0,
            callback
            );
        }

        /// <summary>
        /// Drops local entries with this id without invoking their callbacks, then sends a
        /// STOPRETRY line for that mode. Returns the line sent, or null when no client is set.
        /// </summary>
        public string StopMessageRetry(bool IsLive, byte id)
        {
            if (socketClient == null)
            {
                return null;
            }

            //remove
            string cmdtype = "";
            if (IsLive)
            {
                cmdtype = "LIVEMODE_STOPRETRY";

                for (int i = 0; i < LiveMessages.Count; i++)
                {
                    if (LiveMessages[i].id == id)
                    {
                        LiveMessages.RemoveAt(i);
                    }
                }


            }
            else
            {
                cmdtype = "IDLEMODE_STOPRETRY";

                for (int i = 0; i < IdleMessages.Count; i++)
                {
                    if (IdleMessages[i].id == id)
                    {
                        IdleMessages.RemoveAt(i);
                    }
                }

            }

            string str = cmdtype + " " + id.ToString() + "\r\n";

            socketClient.Send(str, false);

            return str;
        }

        ~RetriableMessageClient()
        {
            socketClient = null;
        }
    }



}
