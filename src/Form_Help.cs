/*
 * Builds a fixed help dialog, a monospaced label with the usage text and an OK button, with no
 * logic beyond construction. Whoever creates the form decides when to show it. Leaving it through
 * OK or Enter gives DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElveRix
{
    /// <summary>
    /// Lists the program's switches; shown for /?, /Help and any switch the program doesn't know.
    /// </summary>
    internal class Form_Help : Form
    {
        internal Label Label_Help;
        internal Button Button_OK;

        public Form_Help()
        {
            // The monospaced font keeps the switch column aligned, and the label's fixed 520 by
            // 170 size is fitted to this text.
            Label_Help = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(520, 170),
                Font = new Font(FontFamily.GenericMonospace, 9f),
                Text = "SOLMEREN-Restart makes sure that this PC restarts regularly.\r\n\r\n" +
                       "SOLMEREN-Restart.exe [switch]\r\n\r\n" +
                       "  /Install          Install the system and user tasks (as administrator)\r\n" +
                       "    /Persist:Y|N     Keep the system task after a restart (default Y)\r\n" +
                       "    /AutoUpdate:Y|N  Install new versions automatically (default Y)\r\n" +
                       "  /UnInstall        Remove both tasks and the restart status\r\n" +
                       "  /? or /Help       Show this help\r\n\r\n" +
                       "With no switch it runs as the system agent or shows the restart dialog."
            };
            // DialogResult.OK already ends a form shown with ShowDialog; the Click handler also
            // closes one that was shown modelessly with Show.
            Button_OK = new Button { Text = "OK", Location = new Point(452, 190), DialogResult = DialogResult.OK };
            Button_OK.Click += (sender, e) => Close();

            Text = "SOLMEREN-Restart Help";
            ClientSize = new Size(544, 225);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // AcceptButton lets Enter press OK, which is how StartTests closes this window by
            // sending a Return key.
            AcceptButton = Button_OK;
            Controls.Add(Label_Help);
            Controls.Add(Button_OK);
        }
    }
}
