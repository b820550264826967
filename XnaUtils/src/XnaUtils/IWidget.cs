/*
 * Contract for a pluggable widget with Init, PostInit and Exit calls and a name. It adds hooks
 * into the main form's window procedure, end-of-procedure step and key-down events, and a user
 * message handler. It can also add preferences, context menu and main menu entries, and set the
 * graphics quality from a string.
 */
using System.Windows.Forms;

namespace XnaUtils
{
    public interface IWidget
    {
        string Name { get; }

        void Init(IWidgetManager p_widgetManager);
        void PostInit();
        void Exit();

        bool MainFormWndProc(ref Message p_message);
        void MainFormKeyDown(object sender, KeyEventArgs e);

        void UserMessageHandler(uint p_message, uint p_wparam, int p_lparam, string p_string);

        void AppendPrefsDialog(object p_prefsDlg);
        void OnMainFormWndProcEnd(ref Message p_message);
        bool AppendContextMenu(int p_x, int p_y, int p_which, IWidgetMenu p_menu);
        void AppendMainMenu(IWidgetMenu p_menu);

        void SetGraphicsQuality(string p_GraphicsQuality);
    }
}
