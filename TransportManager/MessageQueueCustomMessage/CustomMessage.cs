/*
 * Packs a message number and ASCII text into the fixed 1024-byte payload carried over the
 * point-to-point queues, and unpacks it again. The first four bytes hold MessageNumber as
 * BitConverter produces it, and the remaining 1020 bytes hold the text, padded with zeros. Call
 * Serialize before sending so the base payload is filled, and call DeSerialize after receiving so
 * the two fields are refreshed from it.
 */
using System;
using System.Text;

namespace MessageQueueCustomMessage
{
    public class CustomMessage:System.MessagingCE.Message
    {
        #region Methods / Ctors
        public CustomMessage()
        {
            MessageNumber = 0;
            Message = "";
        }
        public override byte[] MessageBytes
        {
            get
            {
                byte[] bMessageNumber = BitConverter.GetBytes(this.MessageNumber);
                byte[] bMessage = System.Text.Encoding.ASCII.GetBytes(this.Message);
                // The buffer is always 1024 bytes whatever the text length, and a Message that
                // encodes to more than 1020 bytes makes the second BlockCopy throw.
                byte[] bOutMessage = new byte[1024];

                // For MessageNumber 5 and Message "AB" on a little-endian device, the buffer
                // starts 05 00 00 00 41 42 and the rest is zeros.
                System.Buffer.BlockCopy (bMessageNumber, 0, bOutMessage, 0, 4);
                System.Buffer.BlockCopy(bMessage, 0, bOutMessage, 4, bMessage.Length);
                return bOutMessage;
            }
            set
            {
                // Expects at least 1024 bytes. The text is always read as a full 1020 bytes, so
                // the zero padding comes back as trailing '\0' characters in Message.
                MessageNumber = BitConverter.ToUInt32(value, 0 );
                Message = System.Text.Encoding.ASCII.GetString(value, 4, 1020);
                base.MessageBytes=value;
            }
        }
        public void DeSerialize()
        {
            MessageNumber = BitConverter.ToUInt32(base.MessageBytes, 0);
            Message = System.Text.Encoding.ASCII.GetString(base.MessageBytes, 4, 1020);
        }
        public void Serialize()
        {
           
                byte[] bMessageNumber = BitConverter.GetBytes(this.MessageNumber);
                byte[] bMessage = System.Text.Encoding.ASCII.GetBytes(this.Message);
                byte[] bOutMessage = new byte[1024];

                System.Buffer.BlockCopy(bMessageNumber, 0, bOutMessage, 0, 4);
                System.Buffer.BlockCopy(bMessage, 0, bOutMessage, 4, bMessage.Length);
                base.MessageBytes = bOutMessage;
            }
        #endregion

        #region Transport Fields
            /// <summary>
        /// A numerical representation of the message.
        /// </summary>
            public uint MessageNumber; 
        /// <summary>
        /// A string part of the message.
        /// </summary>
            public string Message;
        
        #endregion
        }
    }
