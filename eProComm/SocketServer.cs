/*
 * Receives length-framed CAN packets and text GPS packets from one local TCP client per port, with
 * a background thread for each port. It can also send CAN packets back to the current CAN client.
 * Each listener polls for a connection and reads into a 4096-byte buffer. It cuts complete packets
 * off the front, carries any partial packet over to the next read, and formats each packet as an
 * upper-case line. Lines are appended under lock to canStringList or gpsStringList for the UI to
 * drain, and are also written to canWriter or gpsWriter when those are set. Start launches both
 * threads; Stop sets quitThreads and joins them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace eProComm
{
    public class SocketServer
    {
        /// <summary>
        /// Shared with UI timers on another thread; every access must hold the list's own lock.
        /// </summary>
        public List<string> canStringList = new List<string>();
        public List<string> gpsStringList = new List<string>();

        private const int CAN_PORT = 8725;
        private const int GPS_PORT = 8726;
        private const int BLOCK_SIZE = 4096;
        /// <summary>
        /// The minimum length of a received CAN packet and the length of a sent one: a length byte,
        /// four ID bytes, eight data bytes and a checksum.
        /// </summary>
        private const int CAN_PACKET_SIZE = 14;

        private Thread canListenThread;
        private Thread gpsListenThread;
        /// <summary>
        /// Kept as a field, unlike the GPS client, so WriteCanMessage can send on the connection
        /// the listener accepted; it is null while no client is connected.
        /// </summary>
        private TcpClient canClient;
        private volatile bool quitThreads = false;

        /// <summary>
        /// Set and cleared by the UI thread. While a writer is non-null, its listener writes each
        /// received line to it followed by "\n". Both sides hold the matching string list's lock,
        /// so a writer is not closed during a write.
        /// </summary>
        public StreamWriter canWriter;
        public StreamWriter gpsWriter;

        #region " Constructors "

        public SocketServer()
        {
        }

        public void Start()
        {
            // create the listening thread
            quitThreads = false;
            canListenThread = new Thread(HandleCanClient);
            canListenThread.Start();

            gpsListenThread = new Thread(HandleGpsClient);
            gpsListenThread.Start();
        }

        public void Stop()
        {
            quitThreads = true;
            // Each Join returns once that thread leaves its loops; a connected client is polled
            // for data every 100 ms, so a silent one does not hold its thread.
            canListenThread.Join();
            gpsListenThread.Join();
        }

        #endregion

        #region " Client Reader "

        private void HandleCanClient()
        {
            // Bound to the loopback address, so only programs on the same device can connect.
            TcpListener canListener = new TcpListener(IPAddress.Loopback, CAN_PORT);
            canListener.Start();

            while (!quitThreads)
            {
                try
                {
                    // Pending is polled so the loop can check quitThreads instead of blocking
                    // inside AcceptTcpClient. Only one client is served at a time; other clients
                    // wait until this one disconnects.
                    if (canListener.Pending())
                    {
                        canClient = canListener.AcceptTcpClient();
                        // accept the client connection

                        byte[] bytes = new byte[BLOCK_SIZE];
                        int remainder = 0;
                        bool malformed = false;

                        while (!quitThreads)
                        {
                            // loop to receive all the data sent by the client
                            try
                            {
                                // Reads in after any carried-over bytes, so the start of the
                                // buffer holds the partial packet and size becomes the number of
                                // unconsumed bytes from index i. A zero-byte read means the client
                                // closed the connection. Waiting at most 100 ms for data lets
                                // the loop see quitThreads while the client is silent.
                                if (!canClient.Client.Poll(100000, SelectMode.SelectRead)) continue;
                                int size = canClient.GetStream().Read(bytes, remainder, BLOCK_SIZE - remainder);
                                int i = 0;
                                if (size == 0) break;
                                size += remainder;
                                remainder = 0;

                                while (!quitThreads && size > 0)
                                {
                                    // The first byte of each packet is the packet's total length,
                                    // counting the length byte itself and the checksum.
                                    int length = bytes[i];

                                    // A length below 14 cannot hold an ID and eight data bytes,
                                    // and the rest of the stream can no longer be framed, so the
                                    // connection is dropped.
                                    if (length < CAN_PACKET_SIZE)
                                    {
                                        malformed = true;
                                        break;
                                    }

                                    if (length <= size)
                                    {
                                        // compute checksum
                                        byte checksum = 3;
                                        // The checksum is 3 plus every byte before the last one,
                                        // the length byte included, modulo 256. Example: 0E 00 00
                                        // 01 23 followed by eight zero bytes sums to 0x32, so the
                                        // last byte must be 0x35.
                                        for (int x = 0; x < length - 1; x++)
                                        {
                                            checksum += bytes[i + x];
                                        }

                                        // A packet with a bad checksum is skipped without notice,
                                        // and framing continues with the next packet.
                                        if (checksum == bytes[i + length - 1])
                                        {
                                            // Bytes 1 to 4 form the ID, most significant byte
                                            // first, so 00 00 01 23 gives 0x123 and the line
                                            // starts "RX 00000123". In a packet longer than 14
                                            // bytes, the bytes between the data and the checksum
                                            // are ignored.
                                            uint msgID = (((uint)bytes[i + 1] << 24) + ((uint)bytes[i + 2] << 16) + ((uint)bytes[i + 3] << 8) + bytes[i + 4]);

                                            string message = String.Format("RX {0:x8} {1:x2} {2:x2} {3:x2} {4:x2} {5:x2} {6:x2} {7:x2} {8:x2}",
                                                msgID, bytes[i + 5], bytes[i + 6], bytes[i + 7], bytes[i + 8],
                                                bytes[i + 9], bytes[i + 10], bytes[i + 11], bytes[i + 12]).ToUpper();

                                            lock (canStringList)
                                            {
                                                if (canWriter != null)
                                                {
                                                    canWriter.Write(message);
                                                    canWriter.Write("\n");
                                                }
                                                canStringList.Add(message);
                                            }
                                        }

                                        // move on to next packet
                                        i += length;
                                        size -= length;
                                    }
                                    else
                                    {
                                        // copy remainder to the beginning of our buffer
                                        for (int j = 0; j < size; j++)
                                        {
                                            // An incomplete packet is moved to the front of the
                                            // buffer so the next Read appends the rest after it. A
                                            // length byte caps a packet at 255 bytes, which always
                                            // fits the buffer.
                                            bytes[j] = bytes[j + i];
                                        }
                                        remainder = size;
                                        break;
                                    }
                                }
                                // A malformed length ends this connection but not the listener,
                                // which goes back to polling for a new client.
                                if (malformed) break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                        try
                        {
                            canClient.Client.Close();
                            canClient.Close();
                            canClient = null;
                        }
                        catch { }
                    }
                }
                catch
                {
                    // Any exception outside a connection ends the thread, and the port is no
                    // longer listened on.
                    break;
                }
            }
            canListener.Stop();
        }

        private void HandleGpsClient()
        {
            TcpListener gpsListener = new TcpListener(IPAddress.Loopback, GPS_PORT);
            gpsListener.Start();

            // Set the TcpListener on port 8726
            while (!quitThreads)
            {
                try
                {
                    if (gpsListener.Pending())
                    {
                        TcpClient gpsClient = gpsListener.AcceptTcpClient();
                        byte[] bytes = new byte[BLOCK_SIZE];
                        int remainder = 0;
                        bool malformed = false;

                        while (!quitThreads)
                        {
                            // loop to receive all the data sent by the client
                            try
                            {
                                if (!gpsClient.Client.Poll(100000, SelectMode.SelectRead)) continue;
                                int size = gpsClient.GetStream().Read(bytes, remainder, BLOCK_SIZE - remainder);
                                int i = 0;
                                if (size == 0) break;
                                size += remainder;
                                remainder = 0;

                                while (!quitThreads && size > 0)
                                {
                                    int length = bytes[i];
                                    // A GPS packet is a length byte followed by length - 1 bytes
                                    // of UTF-8 text. A length of 1 gives an empty line, and only a
                                    // length of 0 is rejected.
                                    if (length < 1)
                                    {
                                        malformed = true;
                                        break;
                                    }
                                    if (length <= size)
                                    {
                                        string message = Encoding.UTF8.GetString(bytes, i + 1, length - 1).ToUpper();
                                        lock (gpsStringList)
                                        {
                                            if (gpsWriter != null)
                                            {
                                                gpsWriter.Write(message);
                                                gpsWriter.Write("\n");
                                            }
                                            gpsStringList.Add(message);
                                        }

                                        // move on to next packet
                                        i += length;
                                        size -= length;
                                    }
                                    else
                                    {
                                        // copy remainder to the beginning of our buffer
                                        for (int j = 0; j < size; j++)
                                        {
                                            bytes[j] = bytes[j + i];
                                        }
                                        remainder = size;
                                        break;
                                    }
                                }
                                if (malformed) break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                        try
                        {
                            gpsClient.Client.Close();
                            gpsClient.Close();
                        }
                        catch { }
                    }
                }
                catch
                {
                    break;
                }
            }
            gpsListener.Stop();
        }

        #endregion

        #region " Write to Client "

        /// <summary>
        /// Builds the same 14-byte frame the CAN listener accepts and sends it on the current CAN
        /// connection. msgBody must hold at least 8 bytes, and only the first 8 are sent. Returns
        /// false when no client is connected or the write throws.
        /// </summary>
        public bool WriteCanMessage(uint msgAddress, Byte[] msgBody)
        {
            // The listener thread closes and clears canClient when its client leaves, so the
            // client is read once, and one closed meanwhile counts as no client.
            TcpClient client = canClient;
            if (client != null)
            {
                NetworkStream stream = null;
                try { stream = client.GetStream(); } catch { }
                if (stream != null)
                {
                    if (stream.CanWrite)
                    {
                        // Layout: length 14 at index 0, the ID most significant byte first at 1 to
                        // 4, the body at 5 to 12 and the checksum at 13, matching how the listener
                        // parses.
                        byte[] data = new byte[CAN_PACKET_SIZE];

                        // push the message length
                        data[0] = 0x0e;

                        // set the id
                        data[1] = (byte)((msgAddress & 0xFF000000) >> 24);
                        data[2] = (byte)((msgAddress & 0x00FF0000) >> 16);
                        data[3] = (byte)((msgAddress & 0x0000FF00) >> 8);
                        data[4] = (byte)(msgAddress & 0x000000FF);

                        // load the body
                        data[5] = msgBody[0];
                        data[6] = msgBody[1];
                        data[7] = msgBody[2];
                        data[8] = msgBody[3];
                        data[9] = msgBody[4];
                        data[10] = msgBody[5];
                        data[11] = msgBody[6];
                        data[12] = msgBody[7];

                        // compute checksum
                        byte checksum = 3;
                        // Same rule as the listener: 3 plus bytes 0 through 12, wrapping at 256.
                        for (int x = 0; x < data[0] - 1; x++)
                        {
                            checksum += data[x];
                        }
                        data[13] = checksum;

                        // attempt the message transmission
                        try
                        {
                            stream.Write(data, 0, CAN_PACKET_SIZE);
                        }
                        catch
                        {
                            return false;
                        }

                        // The TX line is queued only after a successful write, so failed sends
                        // leave no line in the console. It goes to canStringList but is never
                        // written to canWriter.
                        string xmitMessage = String.Format("TX {0:x8} {1:x2} {2:x2} {3:x2} {4:x2} {5:x2} {6:x2} {7:x2} {8:x2}",
                                                            msgAddress, msgBody[0], msgBody[1], msgBody[2], msgBody[3],
                                                            msgBody[4], msgBody[5], msgBody[6], msgBody[7]).ToUpper();
                        lock (canStringList)
                        {
                            canStringList.Add(xmitMessage);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion
    }
}
