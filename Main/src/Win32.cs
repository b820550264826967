using System;
using System.Reflection;
using System.Windows.Forms;

namespace Main
{
    static class Win32
    {
        /// <summary>
        /// Delivers the message to the window procedure of the control with that handle in this
        /// program, and returns its result; 0 when no such control is here.
        /// </summary>
        public static int SendMessage(IntPtr hWnd, uint msg, uint wParam, int lParam)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null) return 0;

            object[] args = { Message.Create(hWnd, (int)msg, (IntPtr)wParam, (IntPtr)lParam) };
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
            return (int)((Message)args[0]).Result;
        }
    }
}
