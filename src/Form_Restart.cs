/*
 * Shows the restart notice in an embedded browser and offers an immediate restart or a postpone.
 * On Load it reads the postpone limit, countdown length and texts from Declarations. Once
 * Warning_Number exceeds Postpone_Count, the Postpone button is hidden and a one-second timer
 * counts down to Module1.Reboot(0). Postponing stores the next warning number and the dialog time
 * through Module1, then closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElveRix
{
    /// <summary>
    /// The restart dialog that the user task shows: notification #COUNT# of #MAXCOUNT# with Restart
    /// NOW and Postpone, and after the last postpone a countdown that ends in the restart.
    /// </summary>
    internal class Form_Restart : Form
    {
        internal WebBrowser WebBrowser1;
        internal Label Label_CountDown;
        internal Button Button_Restart;
        internal Button Button_Postpone;
        internal Timer Timer_CountDown;
        /// <summary>
        /// Seconds left in the countdown, reset from Declarations.CountDown_Seconds on each Load
        /// and lowered by one on each tick.
        /// </summary>
        private int CountDown;
        /// <summary>
        /// True when no postpones are left; it picks the page text, hides Postpone and enables the
        /// timer.
        /// </summary>
        private bool Last_Notice;

        public Form_Restart()
        {
            WebBrowser1 = new WebBrowser { Location = new Point(12, 12), Size = new Size(460, 280), ScrollBarsEnabled = false };
            Label_CountDown = new Label { Location = new Point(12, 300), Size = new Size(460, 24), Font = new Font(Font.FontFamily, 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            Button_Restart = new Button { Location = new Point(12, 330), Size = new Size(140, 30) };
            Button_Postpone = new Button { Location = new Point(162, 330), Size = new Size(310, 30) };
            Timer_CountDown = new Timer { Interval = 1000 };
            Button_Restart.Click += Button_Restart_Click;
            Button_Postpone.Click += Button_Postpone_Click;
            Timer_CountDown.Tick += Timer_CountDown_Tick;
            Load += Form_Restart_Load;

            Text = "SOLMEREN-Restart";
            ClientSize = new Size(484, 372);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The title bar shows no close box, leaving the two buttons and the countdown as the
            // visible ways out.
            ControlBox = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { WebBrowser1, Label_CountDown, Button_Restart, Button_Postpone });
        }

        /// <summary>
        /// HTTP1 while postpones are left, else HTTP2 and HTTP3 with the countdown; HTTP_Unlicensed
        /// follows when there is no valid licence.
        /// </summary>
        internal string Dialog_Text()
        {
            string text;
            // For example, Warning_Number 1 and Postpone_Count 3 fill HTTP1 to read notification 1
            // of 3. In the other branch #COUNTDOWN# takes the current CountDown, so the text
            // changes on each tick.
            if (!Last_Notice)
                text = Declarations.HTTP1.Replace("#COUNT#", Declarations.Warning_Number.ToString()).Replace("#MAXCOUNT#", Declarations.Postpone_Count.ToString());
            else
                text = Declarations.HTTP2 + Declarations.HTTP3.Replace("#COUNTDOWN#", CountDown.ToString());

            // Appended after either branch, so the licence notice always ends whichever text was
            // chosen.
            if (Declarations.License == "Unlicensed" || Declarations.Trial_DaysOverDue)
                text += Declarations.HTTP_Unlicensed;
            return text;
        }

        private void Form_Restart_Load(object sender, EventArgs e)
        {
            CountDown = Declarations.CountDown_Seconds;
            // With Postpone_Count 3, warnings 1 to 3 allow a postpone and warning 4 is the last
            // notice.
            Last_Notice = Declarations.Warning_Number > Declarations.Postpone_Count;
            Button_Restart.Text = Declarations.Button_Restart_Txt;
            // #POSTPONETIME# is the clock time Postpone_Minutes after Load; for example, 240
            // minutes from 10:00 shows 14:00. It is not updated while the form stays open.
            Button_Postpone.Text = Declarations.Button_Postpone_Txt
                .Replace("#DELTATIME#", Declarations.Postpone_Minutes.ToString() + " minutes")
                .Replace("#POSTPONETIME#", DateTime.Now.AddMinutes(Declarations.Postpone_Minutes).ToShortTimeString());
            Button_Postpone.Visible = !Last_Notice;
            Timer_CountDown.Enabled = Last_Notice;
            Show_Text();
        }

        private void Show_Text()
        {
            // Assigning DocumentText reloads the whole page, once per second during the countdown.
            WebBrowser1.DocumentText = Dialog_Text();
            if (Last_Notice)
                Label_CountDown.Text = "PC restart in " + CountDown.ToString() + " seconds";
        }

        private void Timer_CountDown_Tick(object sender, EventArgs e)
        {
            CountDown -= 1;
            // Using <= rather than == also handles a CountDown_Seconds of zero or less: 0 becomes
            // -1 on the first tick and still reboots. The timer is disabled first so that later
            // ticks don't call Reboot again.
            if (CountDown <= 0)
            {
                Timer_CountDown.Enabled = false;
                Module1.Reboot(0);
            }
            // Runs even after Reboot returns, so the label can briefly read "PC restart in 0
            // seconds".
            Show_Text();
        }

        private void Button_Restart_Click(object sender, EventArgs e)
        {
            Module1.Reboot(0);
        }

        private void Button_Postpone_Click(object sender, EventArgs e)
        {
            // Storing Warning_Number + 1 moves the next dialog one notice closer to the last one,
            // for example from 1 of 3 to 2 of 3.
            Module1.Set_PostPone_Count(Declarations.Warning_Number + 1);
            Module1.Set_Dialog_Time();
            Close();
        }
    }
}
