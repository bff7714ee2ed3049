using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Raven.Controls;
using Xunit;

namespace eProComm.Tests
{
    [Collection("eProComm")]
    public class CancelTests
    {
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] static extern int XRaiseWindow(IntPtr display, IntPtr window);
        [DllImport("libX11.so.6")] static extern int XFree(IntPtr data);

        private readonly App app;

        public CancelTests(App app) { this.app = app; }

        /// <summary>The stacking position, bottom first, of the top-level X window holding this handle.</summary>
        static int StackIndex(IntPtr display, IntPtr window)
        {
            IntPtr root, parent, children;
            uint count;
            while (true)
            {
                XQueryTree(display, window, out root, out parent, out children, out count);
                if (children != IntPtr.Zero) XFree(children);
                if (parent == root) break;
                window = parent;
            }
            XQueryTree(display, root, out root, out parent, out children, out count);
            int index = -1;
            for (int i = 0; i < count; i++)
                if (Marshal.ReadIntPtr(children, i * IntPtr.Size) == window) index = i;
            XFree(children);
            return index;
        }

        [Fact]
        public void CancelPutsTheWindowBehindOthers()
        {
            Form other = app.Ui(() => { Form f = new Form(); f.Show(); return f; });
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            try
            {
                IntPtr main = app.Ui(() => Program.theMainForm.Handle), second = app.Ui(() => other.Handle);
                IntPtr root, parent, children; uint count;
                IntPtr top = main;
                while (true)
                {
                    XQueryTree(display, top, out root, out parent, out children, out count);
                    if (children != IntPtr.Zero) XFree(children);
                    if (parent == root) break;
                    top = parent;
                }
                XRaiseWindow(display, top);
                XCloseDisplay(display);
                display = XOpenDisplay(IntPtr.Zero);
                Assert.True(StackIndex(display, main) > StackIndex(display, second));

                app.Press(App.Field<ButtonEx>(app.Main, "btnCancel"));
                Thread.Sleep(300);
                Assert.True(StackIndex(display, main) < StackIndex(display, second));
                Assert.False(Program.theMainForm.IsDisposed);
            }
            finally
            {
                XCloseDisplay(display);
                app.Ui(() => other.Close());
            }
        }
    }
}
