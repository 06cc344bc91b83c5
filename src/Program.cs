/*
 * Starts the WinForms message loop on an STA thread, running an AgentAppContext.
 */
using System;
using System.Windows.Forms;

namespace BeldeLix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new AgentAppContext());
        }
    }
}
