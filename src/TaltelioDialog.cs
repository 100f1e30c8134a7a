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
            ShowInTaskbar = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true
            };
            // RightToLeft puts the first button added on the right, where the answer goes.
            if (no != null) buttons.Controls.Add(Answer(no, DialogResult.No));
            Button first = Answer(yes, no == null ? DialogResult.OK : DialogResult.Yes);
            buttons.Controls.Add(first);
            AcceptButton = first;
            Controls.Add(new Label {
                Text = text, AutoSize = true, Dock = DockStyle.Top,
                MaximumSize = new Size(420, 0), Padding = new Padding(0, 0, 0, 12)
            });
            Controls.Add(buttons);
        }

        private static Button Answer(string text, DialogResult result) {
            return new Button { Text = text, DialogResult = result, AutoSize = true };
        }
    }
}
