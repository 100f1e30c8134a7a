using System.Drawing;
using System.Windows.Forms;

namespace RalneTec {
    // The program's only windows: a message, or a question with two answers. There is no main
    // window to own them, so they stay on top of everything else.
    internal class TaltelioDialog : Form {
        // Forms draw their text with GDI; this must run before any window exists.
        public static void UseSharpText() {
            Application.SetCompatibleTextRenderingDefault(false);
        }

        public static void Notice(string title, string text) {
            using (TaltelioDialog dialog = new TaltelioDialog(title, text, "OK", null)) {
                dialog.ShowDialog();
            }
        }

        // Closing the window counts as no.
        public static bool Confirm(string title, string text, string yes, string no) {
            using (TaltelioDialog dialog = new TaltelioDialog(title, text, yes, no)) {
                return dialog.ShowDialog() == DialogResult.Yes;
            }
        }

        private TaltelioDialog(string title, string text, string yes, string no) {
            Text = title;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Laid out by hand, sized to the text, which wraps at 420 pixels.
            Size textSize = TextRenderer.MeasureText(text, Font, new Size(420, 0), TextFormatFlags.WordBreak);
            Controls.Add(new Label { Text = text, Location = new Point(12, 12), Size = textSize });
            Button first = Answer(yes, no == null ? DialogResult.OK : DialogResult.Yes);
            Button second = no == null ? null : Answer(no, DialogResult.No);
            int width = first.Width + (second == null ? 0 : second.Width + 6);
            ClientSize = new Size(System.Math.Max(textSize.Width, width) + 24, textSize.Height + first.Height + 36);
            // The answers sit at the bottom right, the first on the left.
            int x = ClientSize.Width - 12 - width, y = ClientSize.Height - 12 - first.Height;
            first.Location = new Point(x, y);
            Controls.Add(first);
            if (second != null) {
                second.Location = new Point(x + first.Width + 6, y);
                Controls.Add(second);
            }
            AcceptButton = first;
        }

        private static Button Answer(string text, DialogResult result) {
            Size size = TextRenderer.MeasureText(text, System.Windows.Forms.Control.DefaultFont);
            return new Button { Text = text, DialogResult = result, Size = new Size(System.Math.Max(75, size.Width + 24), 26) };
        }
    }
}
