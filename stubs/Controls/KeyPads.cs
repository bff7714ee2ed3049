/*
 * Stand-in for the touch-screen control library's on-screen keypads. Each is a modal dialog that
 * starts from the text box's text, has backspace and clear keys, and on OK writes the typed text
 * (no longer than the box's MaxLength) into the box; Cancel leaves the box as it was.
 * Once closed it releases the pointer the box captured on the tap that opened it.
 * HexPad offers 0-9 and A-F (digits only when AllowAlpha is false); AlphaPad offers letters,
 * digits, space and the punctuation of GPS sentences.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Raven.Controls
{
    public class KeyPad : Form
    {
        private readonly TextBox target;
        private readonly Label display = new Label();
        private readonly FlowLayoutPanel keyPanel = new FlowLayoutPanel();
        private string typed;

        protected KeyPad(TextBox target, int width)
        {
            this.target = target;
            typed = target.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ClientSize = new Size(width, 330);
            display.SetBounds(5, 5, width - 10, 40);
            display.Font = new Font("Arial", 18F);
            display.BackColor = Color.White;
            keyPanel.SetBounds(5, 50, width - 10, 230);
            Controls.Add(display);
            Controls.Add(keyPanel);
            AddCommand("<-", 5, delegate { if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1); });
            AddCommand("Clear", 100, delegate { typed = ""; });
            AddCommand("OK", 195, delegate { target.Text = typed; DialogResult = DialogResult.OK; });
            AddCommand("Cancel", 290, delegate { DialogResult = DialogResult.Cancel; });
            Shown += delegate { ShowKeys(); };
            // Opened from the box's GotFocus during a tap, the pad gets that tap's release, so under
            // Mono the box keeps the pointer it captures for the press and would take every later
            // tap. Once the tap's handling is done, the box lets it go.
            Closed += delegate { target.BeginInvoke((MethodInvoker)delegate { target.Capture = false; }); };
            UpdateDisplay();
        }

        private void AddCommand(string text, int x, System.EventHandler handler)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, 285, 90, 40);
            button.Click += handler;
            button.Click += delegate { UpdateDisplay(); };
            Controls.Add(button);
        }

        /// <summary>The keys this pad offers, in the order they are laid out.</summary>
        protected virtual string Keys { get { return ""; } }

        private void ShowKeys()
        {
            keyPanel.Controls.Clear();
            foreach (char key in Keys)
            {
                Button button = new Button();
                button.Text = key == ' ' ? "Space" : key.ToString();
                button.Size = new Size(key == ' ' ? 110 : 50, 40);
                char c = key;
                button.Click += delegate { Type(c); };
                keyPanel.Controls.Add(button);
            }
        }

        private void Type(char key)
        {
            if (target.MaxLength <= 0 || typed.Length < target.MaxLength)
                typed += key;
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            display.Text = typed;
        }
    }

    public class HexPad : KeyPad
    {
        public HexPad(TextBox target) : base(target, 385)
        {
            AllowAlpha = true;
        }

        public bool AllowAlpha { get; set; }

        protected override string Keys
        {
            get { return AllowAlpha ? "0123456789ABCDEF" : "0123456789"; }
        }
    }

    public class AlphaPad : KeyPad
    {
        public AlphaPad(TextBox target) : base(target, 620)
        {
        }

        protected override string Keys
        {
            get { return "1234567890QWERTYUIOPASDFGHJKLZXCVBNM$,.*- "; }
        }
    }
}
