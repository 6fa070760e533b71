using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace ElveRix.My
{
    /// <summary>
    /// The objects that VB's My namespace gave the program: My.Application, My.Computer and
    /// My.Forms, each made on first use.
    /// </summary>
    internal static class MyProject
    {
        private static MyApplication m_Application;
        private static Computer m_Computer;
        private static MyForms m_Forms;

        internal static MyApplication Application => m_Application ?? (m_Application = new MyApplication());
        internal static Computer Computer => m_Computer ?? (m_Computer = new Computer());
        internal static MyForms Forms => m_Forms ?? (m_Forms = new MyForms());

        /// <summary>
        /// One instance of each form, made again once it has been closed.
        /// </summary>
        internal sealed class MyForms
        {
            private Form_Help m_Form_Help;
            private Form_Restart m_Form_Restart;

            public Form_Help Form_Help => m_Form_Help == null || m_Form_Help.IsDisposed ? (m_Form_Help = new Form_Help()) : m_Form_Help;
            public Form_Restart Form_Restart => m_Form_Restart == null || m_Form_Restart.IsDisposed ? (m_Form_Restart = new Form_Restart()) : m_Form_Restart;
        }
    }

    internal class MyApplication : WindowsFormsApplicationBase
    {
        /// <summary>
        /// The program's own assembly, also when another program (a test host) started the process.
        /// </summary>
        public new AssemblyInfo Info => new AssemblyInfo(typeof(MyApplication).Assembly);
    }
}
