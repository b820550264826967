/*
 * Gives static access to one shared dialog that Initialize creates from a RenderingView; before
 * that, Show uses a Windows Forms message box and returns null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using XnaRM;
using XNAExtras;

namespace Main
{
  partial class MessageBoxDialog
  {
    public static MessageBoxDialog g_messageBox;
    Button m_okButton;
    Button m_noButton;

    public static void Initialize(RenderingView p_renderingView)
    {
      g_messageBox = new MessageBoxDialog(p_renderingView);
    }

    /// <summary>
    /// Passes true to ShowDlg and discards the second button, while the out overload passes false
    /// and hands both buttons back.
    /// </summary>
    public static Button Show(string p_title, string p_text, IconType p_icon)
    {
      if (g_messageBox == null) {
        System.Windows.Forms.MessageBox.Show(p_text, p_title);
        return null;
      }

      Button noButton;
      return g_messageBox.ShowDlg(p_title, p_text, true, p_icon, out noButton);
    }

    public static Button Show(string p_title, string p_text, 
                              IconType p_icon, out Button p_button)
    {
      if (g_messageBox == null) {
        System.Windows.Forms.MessageBox.Show(p_text, p_title);
        p_button = null;
        return null;
      }

      return g_messageBox.ShowDlg(p_title, p_text, false, p_icon, out p_button);
    }

    /// <summary>
    /// Needs Initialize to have run, because g_messageBox is used without the null check that Show
    /// makes.
    /// </summary>
    public static bool IsVisible() { return g_messageBox.IsVisibleDlg(); }
  }
}
