using System;
using System.Windows.Forms;

namespace Main
{
    static class Program
    {
        // -control: runs the program as the control a web page holds (IEMainUserControl), in a
        // window that does the page's part
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0] == "-control")
                Application.Run(new MainForm(new IEMainUserControl()));
            else
                Application.Run(new MainForm());
        }
    }
}
