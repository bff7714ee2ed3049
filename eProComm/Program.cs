/*
 * Starts eProComm: the socket server that takes CAN and GPS packets from the local devices, and
 * the touch-screen window that shows them. The server's listener threads are foreground threads,
 * so it is stopped once the window has closed.
 */
using System;
using System.Windows.Forms;

namespace eProComm
{
    static class Program
    {
        /// <summary>
        /// The running server, whose lists, writers and WriteCanMessage the screens use.
        /// </summary>
        public static SocketServer theServer = null;
        /// <summary>
        /// The running window, through which the screens reach each other.
        /// </summary>
        public static CE.MainForm theMainForm = null;

        [MTAThread]
        static void Main()
        {
            theServer = new SocketServer();
            theServer.Start();
            theMainForm = new CE.MainForm();
            Application.Run(theMainForm);
            theServer.Stop();
        }
    }
}
