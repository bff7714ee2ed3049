/*
 * Drives the transport manager's debug window, built as Form1 on its own UI thread, and presses
 * its buttons through their protected handlers by reflection. The checks cover the log line with
 * the device ID, the Inspect message box, a status message on the TmPmToFcQueue queue, and a file
 * sent after Reset that still reaches a listener on the layout's central queue. The current
 * directory and P2P_QUEUE_FOLDER are set before the form is built, and the directory is restored
 * in finally. All work on controls goes through Invoke or BeginInvoke, because the form's controls
 * belong to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.MessagingCE;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CompactFrameworkTransportManager;
using SlingShot.HighAvailabilityMessaging.Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The transport manager's window in debug mode, created in this process as Program creates it.
    /// </summary>
    [Collection("TransportManager")]
    public class DebugWindowTests
    {
        /// <summary>
        /// Finds the non-public instance method whose single parameter has e's runtime type, so a
        /// KeyPressEventArgs picks OnKeyPress(KeyPressEventArgs). It must run on the control's
        /// thread, so callers wrap it in Invoke.
        /// </summary>
        static void Raise(Control control, string method, EventArgs e)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }

        static T Field<T>(object owner, string name)
        {
            // GetField returns null for an unknown name, so a misspelt field ends in a
            // NullReferenceException, not a default value.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Waits up to 10 s for any open form other than the owner whose type name contains
        /// MessageBox. It closes that form on its own thread and returns true. It returns false,
        /// and leaves the box open, if none appears or its text differs.
        /// </summary>
        static bool CloseMessageBox(Form owner, string text)
        {
            Form box = null;
            // Application.OpenForms is read on the owner's UI thread through Invoke, and the
            // lambda keeps the form it found in box.
            bool found = Broker.Until(() => (box = (Form)owner.Invoke((Func<Form>)(() =>
                Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.GetType().Name.Contains("MessageBox"))))) != null, 10000);
            // Mono's message box keeps its text in a private field.
            FieldInfo shown = found ? box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) : null;
            // When the private text field does not exist, any message box is accepted without
            // checking its text.
            found = found && (shown == null || (string)shown.GetValue(box) == text);
            if (found) box.Invoke((Action)(() => box.Close()));
            return found;
        }

        [Fact]
        public void LogWindowButtonsAndResetKeepTransfersGoing()
        {
            string previous = Directory.GetCurrentDirectory();
            // Debug mode is on, so Form1 is expected to show its window and log lines.
            using (TransportManagerRun layout = new TransportManagerRun(1, "DEV-G", debugMode: "true"))
            {
                // The form is created in this process, so the working directory and the queue
                // folder point at the layout before it starts.
                Directory.SetCurrentDirectory(layout.Folder);
                Environment.SetEnvironmentVariable("P2P_QUEUE_FOLDER", Path.Combine(layout.Folder, "queues"));
                bool created;
                // The test reads the status message from this queue at the Status button step.
                P2PMessageQueue console = new P2PMessageQueue(true, "TmPmToFcQueue", 1024, 10, out created);
                List<string> received = new List<string>();
                // Started before the form, so the file sent after Reset is caught. It only records
                // the names of the files that arrive.
                FileListenerService listener = FileListenerServiceFactory.Create(Broker.Host, Broker.User, Broker.Password, Broker.Port, "/",
                    layout.Exchange, layout.Central, Broker.TempFolder(), 10, 1, 1000,
                    (s, id, name, path, replyTo, size) => { lock (received) received.Add(name); }, null, null, null, null, null);
                listener.StartListening();
                Form1 form = null;
                // Application.Run blocks this thread until the form closes. Making it a background
                // thread keeps a hung form from holding the test process open.
                Thread ui = new Thread(() => { form = new Form1(); Application.Run(form); });
                ui.IsBackground = true;
                ui.Start();
                try
                {
                    ListBox display = null;
                    // Invoke needs a created handle, so the wait checks IsHandleCreated before it
                    // reads the private list and looks for the device line.
                    Assert.True(Broker.Until(() => form != null && form.IsHandleCreated && (display = Field<ListBox>(form, "txtDisplay")) != null
                        && (bool)form.Invoke((Func<bool>)(() => form.Visible && display.Items.Cast<string>().Any(l => l.Contains("Device ID: DEV-G"))))));

                    Button scroll = Field<Button>(form, "btnScroll");
                    form.Invoke((Action)(() => Raise(scroll, "OnClick", EventArgs.Empty)));
                    Assert.Equal("Scroll OFF", (string)form.Invoke((Func<string>)(() => scroll.Text)));
                    // The second click toggles the button again; its text is not checked.
                    form.Invoke((Action)(() => Raise(scroll, "OnClick", EventArgs.Empty)));

                    form.Invoke((Action)(() => display.SelectedIndex = 0));
                    string first = (string)form.Invoke((Func<string>)(() => (string)display.SelectedItem));
                    // BeginInvoke is used because the handler shows a modal box, which would block
                    // an Invoke until the box closed. CloseMessageBox closes it from this thread.
                    form.BeginInvoke((Action)(() => Raise(Field<Button>(form, "btnInspect"), "OnClick", EventArgs.Empty)));
                    Assert.True(CloseMessageBox(form, first));
                    // The Enter key on the list is expected to show the same box as Inspect does
                    // for the selected line.
                    form.BeginInvoke((Action)(() => { display.SelectedIndex = 0; Raise(display, "OnKeyPress", new KeyPressEventArgs('\r')); }));
                    Assert.True(CloseMessageBox(form, first));

                    // The count is read in the same UI call as the click, so no new log line can
                    // arrive in between.
                    Assert.Equal(0, (int)form.Invoke((Func<int>)(() => { Raise(Field<Button>(form, "btnClear"), "OnClick", EventArgs.Empty); return display.Items.Count; })));

                    form.Invoke((Action)(() => Raise(Field<Button>(form, "btnStatus"), "OnClick", EventArgs.Empty)));
                    // The queue is polled with a zero timeout. The first four bytes of the
                    // message, read as a UInt32, must equal 0xDA01.
                    Assert.True(Broker.Until(() => { System.MessagingCE.Message m = new System.MessagingCE.Message(); return console.Receive(m, 0) == ReadWriteResult.Success && BitConverter.ToUInt32(m.MessageBytes, 0) == 0xDA01; }));

                    // Reset restarts the services; a file sent with the Send button still goes out.
                    Assert.True(Broker.Until(() => CompactFrameworkTransportManager.RabbitMQClient.FileTransfer.ThisTransfer.initiated));
                    // Reset is pressed only after the static transfer reports initiated, which the
                    // wait just above checks.
                    form.Invoke((Action)(() => Raise(Field<Button>(form, "btnReset"), "OnClick", EventArgs.Empty)));
                    File.WriteAllText(Path.Combine(layout.Literal(TransportManagerRun.MailBox + "Outbox"), "after-reset.txt"), "x");
                    // The Outbox button is expected to send the new file, and the listener gets up
                    // to 30 s.
                    form.Invoke((Action)(() => Raise(Field<Button>(form, "btnOutbox"), "OnClick", EventArgs.Empty)));
                    Assert.True(Broker.Until(() => { lock (received) return received.Contains("after-reset.txt"); }, 30000));

                    form.Invoke((Action)(() => Raise(Field<Button>(form, "btnClose"), "OnClick", EventArgs.Empty)));
                    // Close must end Application.Run, so the UI thread finishes within 20 s. After
                    // that the static transfer is expected to be no longer initiated.
                    Assert.True(ui.Join(20000));
                    Assert.False(CompactFrameworkTransportManager.RabbitMQClient.FileTransfer.ThisTransfer.initiated);
                }
                finally
                {
                    // The previous directory is restored, since tests in the same collection build
                    // forms that read the current directory.
                    listener.StopListening();
                    console.Close();
                    Directory.SetCurrentDirectory(previous);
                }
            }
        }
    }
}
