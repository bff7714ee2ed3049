/*
 * Stand-in for System.MessagingCE, the Windows CE point-to-point message queues. Queues join
 * separate processes through the file system: each queue name is a folder under a common folder
 * (P2P_QUEUE_FOLDER, or P2PMessageQueues in the temp folder), each waiting message is one file in
 * it, taken oldest first, and each open read end is a marker file under its readers folder. The
 * message length and count limits given when a queue is opened are kept. A read end raises
 * DataOnQueueChanged, on a background thread, while messages wait.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.MessagingCE
{
    public enum ReadWriteResult
    {
        Success,
        BufferOverflow,
        Disconnected,
        InvalidHandle,
        MemoryOverflow,
        Timeout
    }

    public class Message
    {
        private byte[] messageBytes = new byte[0];

        public virtual byte[] MessageBytes
        {
            get { return messageBytes; }
            set { messageBytes = value; }
        }
    }

    public class P2PMessageQueue
    {
        private static int lastHandle;
        private readonly string folder;
        private readonly string readers;
        private readonly int maxMessageLength;
        private readonly int maxMessages;
        private string readerMarker;
        private IntPtr handle;

        public event EventHandler DataOnQueueChanged;

        public P2PMessageQueue(bool readAccess, string name, int maxMessageLength, int maxMessages, out bool created)
        {
            string root = Environment.GetEnvironmentVariable("P2P_QUEUE_FOLDER");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "P2PMessageQueues");
            folder = Path.Combine(root, name);
            readers = Path.Combine(folder, "readers");
            created = !Directory.Exists(folder);
            Directory.CreateDirectory(readers);
            this.maxMessageLength = maxMessageLength;
            this.maxMessages = maxMessages;
            handle = new IntPtr(Interlocked.Increment(ref lastHandle));
            if (readAccess)
            {
                readerMarker = Path.Combine(readers, Process.GetCurrentProcess().Id + "." + Guid.NewGuid().ToString("N"));
                File.WriteAllText(readerMarker, "");
                Thread watcher = new Thread(Watch);
                watcher.IsBackground = true;
                watcher.Start();
            }
        }

        /// <summary>Non-zero while the queue is open.</summary>
        public IntPtr Handle
        {
            get { return handle; }
        }

        /// <summary>The read ends open on this queue in live processes.</summary>
        public int CurrentReaders
        {
            get { return Directory.GetFiles(readers).Count(ReaderIsAlive); }
        }

        private static bool ReaderIsAlive(string marker)
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(marker).Split('.')[0], out pid))
                return false;
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private string[] Waiting()
        {
            string[] files = Directory.GetFiles(folder, "*.msg");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        public ReadWriteResult Send(Message message, int timeout)
        {
            if (handle == IntPtr.Zero)
                return ReadWriteResult.InvalidHandle;
            byte[] bytes = message.MessageBytes;
            if (bytes.Length > maxMessageLength)
                return ReadWriteResult.BufferOverflow;
            if (!WaitFor(() => Waiting().Length < maxMessages, timeout))
                return ReadWriteResult.Timeout;
            string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + Guid.NewGuid().ToString("N");
            string temporary = Path.Combine(folder, name + ".tmp");
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, Path.Combine(folder, name + ".msg"));
            return ReadWriteResult.Success;
        }

        public ReadWriteResult Receive(Message message, int timeout)
        {
            if (handle == IntPtr.Zero)
                return ReadWriteResult.InvalidHandle;
            byte[] bytes = null;
            WaitFor(() => (bytes = TakeOldest()) != null, timeout);
            if (bytes == null)
                return ReadWriteResult.Timeout;
            if (bytes.Length > maxMessageLength)
                return ReadWriteResult.BufferOverflow;
            message.MessageBytes = bytes;
            return ReadWriteResult.Success;
        }

        /// <summary>Claims the oldest message by renaming it, so two readers never take the same one.</summary>
        private byte[] TakeOldest()
        {
            foreach (string file in Waiting())
            {
                string claimed = file + "." + Guid.NewGuid().ToString("N");
                try
                {
                    File.Move(file, claimed);
                }
                catch (IOException)
                {
                    continue;
                }
                byte[] bytes = File.ReadAllBytes(claimed);
                File.Delete(claimed);
                return bytes;
            }
            return null;
        }

        /// <summary>Polls until the condition holds; a negative timeout waits for ever.</summary>
        private static bool WaitFor(Func<bool> condition, int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (timeout >= 0 && DateTime.Now >= end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private void Watch()
        {
            while (handle != IntPtr.Zero)
            {
                try
                {
                    if (Waiting().Length > 0 && DataOnQueueChanged != null)
                        DataOnQueueChanged(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // A failing handler leaves the message waiting for the next round.
                }
                Thread.Sleep(100);
            }
        }

        public void Close()
        {
            handle = IntPtr.Zero;
            if (readerMarker != null && File.Exists(readerMarker))
                File.Delete(readerMarker);
        }
    }
}
