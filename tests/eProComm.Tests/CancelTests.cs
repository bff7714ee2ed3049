/*
 * Calls Xlib directly to check that the main form's Cancel button moves its window below another
 * window without closing the form. TopLevel climbs from a form's handle to its top-level window.
 * StackIndex finds that window among the root's children, which XQueryTree lists in stacking
 * order, bottom first.
 */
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
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);

        private readonly App app;

        public CancelTests(App app) { this.app = app; }

        /// <summary>The top-level X window (a child of the root) holding this handle.</summary>
        static IntPtr TopLevel(IntPtr display, IntPtr window, out IntPtr root)
        {
            IntPtr parent, children;
            uint count;
            while (true)
            {
                // Each query allocates a list of children, and it is freed even though only the
                // parent is used.
                XQueryTree(display, window, out root, out parent, out children, out count);
                if (children != IntPtr.Zero) XFree(children);
                // The window whose parent is the root is the top-level one.
                if (parent == root) return window;
                window = parent;
            }
        }

        /// <summary>The stacking position, bottom first, of the top-level X window holding this handle.</summary>
        static int StackIndex(IntPtr display, IntPtr window)
        {
            IntPtr root, parent, children;
            uint count;
            window = TopLevel(display, window, out root);
            XQueryTree(display, root, out root, out parent, out children, out count);
            // Stays -1 when the window is not among the root's children.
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
                IntPtr root;
                // Raising the main form first gives a known starting order; XSync waits until the
                // server has handled the request before the order is read.
                XRaiseWindow(display, TopLevel(display, main, out root));
                XSync(display, false);
                Assert.True(StackIndex(display, main) > StackIndex(display, second));

                app.Press(App.Field<ButtonEx>(app.Main, "btnCancel"));
                // The wait gives the change in stacking time to take effect.
                Thread.Sleep(300);
                Assert.True(StackIndex(display, main) < StackIndex(display, second));
                // Cancel leaves the form open.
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
