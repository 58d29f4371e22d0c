using System;
using System.Windows.Forms;

namespace NexusRename
{
    static class Program
    {
        [STAThread]
        static void Main() { Application.Run(new MainForm()); }
    }
}
