/*
 * Lays out and shows a message box drawn in the scene as two dialogs: a frame behind, which
 * ignores the mouse, and the modal box, inset from it by the frame thickness, both centered in the
 * controller's window. ShowDlg sets the caption and may add an icon. It wraps the text into at
 * most five rows under 400 pixels wide, sizes both dialogs from the title, text, icon and buttons,
 * and creates the OK and No buttons, which it hands back to the caller. While the box is up,
 * m_showed makes another ShowDlg return the existing buttons unchanged. Either button hides the
 * box, and Hide removes every control, so each show builds everything again.
 */
using System;
using System.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using XnaUtils;
using XnaRM;
using Rectangle = System.Drawing.Rectangle;
using Color = Microsoft.Xna.Framework.Color;

namespace Main
{
  public partial class MessageBoxDialog
  {
    DockingDialog m_messBoxDlg = null;
    DockingDialog m_frameDlg = null;
    int m_gap = 6;
    int m_frameThick = 6;
    int m_captionHeight = 18;
    int m_buttonWidth = 90;
    int m_buttonHeight = 22;
    int m_iconSize = 40;
    RenderingView m_renderingView;
    public enum IconType {None = 0, Exclamation = 1, Information = 2, Question = 3}
    /// <summary>
    /// True from ShowDlg until Hide. It keeps a second call from adding controls to a box that is
    /// already shown.
    /// </summary>
    bool m_showed = false;

    public MessageBoxDialog(RenderingView p_renderingView)
    {
      m_messBoxDlg = new DockingDialog(p_renderingView.DialogFramework); 
      m_frameDlg = new DockingDialog(p_renderingView.DialogFramework);
      m_renderingView = p_renderingView;
      Colorize();
      m_messBoxDlg.CaptionHeight = m_captionHeight;
      // The box starts hidden and empty, with no caption.
      Hide();
      m_messBoxDlg.IsModal = true;
      m_messBoxDlg.Priority = true;
      m_frameDlg.NeglectMouseEvent = true;
      m_frameDlg.ScreenDepth = (int)DialogScreenDepths.DSD_MESSAGEBOXFRAME;
      m_messBoxDlg.ScreenDepth = (int)DialogScreenDepths.DSD_MESSAGEBOX;
      p_renderingView.AddDialog(m_frameDlg);
      p_renderingView.AddDialog(m_messBoxDlg);
      m_messBoxDlg.DebugName = "MessageBox";
      m_frameDlg.DebugName =   "MessBoxFrame";
    }

    /// <summary>
    /// Returns where the first row of p_text ends. That is a newline's position, or the last space
    /// before which the text still fits in p_maxWidth. It returns 0 when the whole text fits. For
    /// "aa bb cc", where "aa bb" fits but the whole text does not, the loop tries spaces 2 and 5,
    /// finds no space after 5, and returns 5. A first word wider than the limit also gives 0.
    /// </summary>
    int FindEndIndexOfOneLine(string p_text, int p_maxWidth)
    {
      int eol = p_text.IndexOf('\n');
      // A newline at index 0 is not taken as a row end.
      if (eol > 0) {
        return eol;
      }

      int height;
      int textWidth = GetLength(p_text, out height);
      if (textWidth < p_maxWidth) {
        return 0;
      }

      int nextWordStart = 0,
          lastWordStart = 0;
      for (;;) {
        lastWordStart = nextWordStart;
        nextWordStart = p_text.IndexOf(' ', lastWordStart+1);
        // IndexOf returns -1 when no space is left, which ends the scan at the last space found.
        if (nextWordStart <= lastWordStart) {
          break;
        }
        string t = p_text.Substring(0, nextWordStart);
        textWidth = GetLength(t, out height);
        if (textWidth >= p_maxWidth) {
          break;
        }
      }
      return lastWordStart;
    }

    /// <summary>
    /// Skips one leading space, then returns -1 when nothing is left, p_text.Length when the rest
    /// fits on one row, and otherwise p_startIndex plus the row end that FindEndIndexOfOneLine
    /// found.
    /// </summary>
    int FindEndIndex(string p_text, int p_startIndex, int p_maxWidth)
    {
      int beginIndex = p_text[p_startIndex] == ' ' ? p_startIndex+1 : p_startIndex;
      if (beginIndex >= p_text.Length) {
        return -1;
      }

      string t = p_text.Substring(beginIndex);
      int index = FindEndIndexOfOneLine(t, p_maxWidth);
      if (index < 1) {
        return p_text.Length;
      }
      return p_startIndex + index;
    }

    void CreateStaticTexts(string p_text, int p_iconHeight, out int p_width, out int p_height)
    {
      int maxWidth = 400,
          maxRows = 5;
      int maxHeight, textWidth;
      int row = 0;
      int id = 1;
      int beginIndex = 0;
      int endIndex;
      string t = p_text; // default
      int width = 0;
      // Rows start below the icon area when there is an icon, and otherwise one gap from the top.
      int y0 = (p_iconHeight > 0) ? p_iconHeight : m_gap;
      textWidth = GetLength(t, out maxHeight);
      // Text narrower than 400 pixels becomes a single row without any wrapping.
      if (textWidth < maxWidth) {
        StaticText ast = m_messBoxDlg.AddStatic(id++, "", 0, 0, 10, 10);
        ast.SetSize(textWidth, maxHeight);
        ast.SetLocation(m_gap, y0+row*maxHeight);
        ast.SetText(t);
        row = 1;
        width = textWidth;
      }
      else {
        for (;;) {
          endIndex = FindEndIndex(p_text, beginIndex, maxWidth);
          // An end at or before the start, or at the text's end, makes this the last row, which
          // takes the rest of the text.
          if (endIndex < 1 || p_text.Length <= endIndex) {
            t = p_text.Substring(beginIndex);
          }
          else {
            // The row includes the character at endIndex, the breaking space or newline, and the
            // next row starts just after it.
            t = p_text.Substring(beginIndex, endIndex-beginIndex+1);
            beginIndex = endIndex + 1;
          }
          textWidth = GetLength(t, out maxHeight);
          if (width < textWidth) {
            width = textWidth;
          }
          // The leading space is dropped only after measuring, so the row's width still counts it.
          if (t[0] == ' ') {
            t = t.Substring(1);
          }
          StaticText ast = m_messBoxDlg.AddStatic(id++, "", 0, 0, 10, 10);
          ast.SetSize(textWidth, maxHeight);
          ast.SetLocation(m_gap, y0+row*maxHeight);
          ast.SetText(t);
          row++;
          // Stops at the end of the text or after five rows. Text past the fifth row is not shown.
          if (endIndex <= 0 || p_text.Length <= endIndex + 1 || row >= maxRows) {
            break;
          }
        }
      }
      p_width = width;
      // The height is the number of rows times the font's line height.
      p_height = row * maxHeight;
    }

    Button ShowDlg(string p_title, string p_text, 
                   bool p_oneButton, IconType p_icon, out Button p_noButton)
    {
      // While the box is up, the current buttons come back and nothing is rebuilt.
      if (m_showed) {
        p_noButton = g_messageBox.m_noButton;
        return m_okButton;
      }
      m_showed = true;

      m_messBoxDlg.SetCaptionText(p_title);
      m_messBoxDlg.SetCaptionEnabled(true);
      m_messBoxDlg.IsMinimized = false;
      int titleHeight;
      int titleTextLength = GetLength(p_title, out titleHeight),
           iconHeight;
      // The caption needs the title's width plus a little under one gap on each side.
      int titleWidth = titleTextLength+2*(m_gap-1); // Title bar length
      int textWidth, textHeight;
      // The icon area is 40 pixels plus a gap above and below, 52 in all. It is 0 without an icon.
      iconHeight = p_icon == IconType.None ? 0 : m_iconSize+2*m_gap;
      if (iconHeight > 0) {
        string imageName = "";
        switch (p_icon) {
        case IconType.Exclamation:
          imageName = "exclamation.png";
          break;
        case IconType.Information:
          imageName = "information.png";
          break;
        case IconType.Question:
          imageName = "question.png";
          break;
        }

        string imagePath = Base.FindMediaFile(imageName);
        IconButton aib = m_messBoxDlg.AddIconButton(11, "", m_gap, m_gap, m_iconSize, m_iconSize);
        m_messBoxDlg.SetTexture(1, imagePath);
        Element elem = m_messBoxDlg.GetDefaultElement(ControlType.IconButton, 0);
        elem.SetTexture(1, Rectangle.FromLTRB(0, 0, XnaUtils.IconButton.GetSpecialSize(m_iconSize),
                                                    XnaUtils.IconButton.GetSpecialSize(m_iconSize)));
        aib.SetElem(elem);
      }
      CreateStaticTexts(p_text, iconHeight, out textWidth, out textHeight);
      // For example, a title of 100 and text of 300 give a width of 300 + 12 + 12 = 324. The
      // height is 18 + icon + text + 22 + 12 + 18.
      int width = Math.Max(titleWidth, textWidth) + 2*m_frameThick + 2*m_gap,
          height = m_captionHeight + iconHeight + textHeight + m_buttonHeight + 2*m_frameThick + 3*m_gap;
      // The box is at least wide enough for two buttons and five gaps, 210 pixels, and at most
      // 1000.
      int minW = 2 * m_buttonWidth + 5*m_gap;
      if (width < minW) {
        width = minW;
      }
      if (width > 1000) {
        width = 1000;
      }
      m_frameDlg.SetSize(width, height);
      // The box itself is the frame's size less the frame on each side.
      width -= 2*m_frameThick;
      height -= 2*m_frameThick;
      m_messBoxDlg.SetSize(width, height);
      // The icon has id 11 and these buttons 12 and 13. The text rows take ids from 1, and there
      // are at most five, so the ids never collide.
      m_noButton = m_messBoxDlg.AddButton(12, "No", 0, 0, m_buttonWidth, m_buttonHeight);
      m_noButton.Click += new EventHandler(OnNoClicked);
      m_okButton = m_messBoxDlg.AddButton(13, "OK", 0, 0, m_buttonWidth, m_buttonHeight);
      m_okButton.Click += new EventHandler(OnOkClicked);
      int okY = iconHeight + m_gap + textHeight + m_gap;
      if (p_oneButton) {
        // A lone OK button is centered.
        int okX = (width - m_buttonWidth)/2;
        m_okButton.SetLocation(okX, okY);
        m_okButton.SetText("OK");
        m_noButton.IsVisible = false;
      }
      else {
        // Yes ends half a gap left of the middle and No starts half a gap right of it. At width
        // 210, Yes is at 12 and No at 108.
        int yesX = (width-m_gap)/2  - m_buttonWidth;
        m_okButton.SetLocation(yesX, okY);
        m_okButton.SetText("Yes");
        m_noButton.IsVisible = true;
        m_noButton.SetLocation(yesX + m_buttonWidth + m_gap, okY);
      }
      // Centering uses the frame's size, so it must follow SetSize.
      SetLocation();

      m_messBoxDlg.IsMinimized = false;
      m_frameDlg.IsMinimized = false;
      p_noButton = m_noButton;

      m_frameDlg.BuildFrame();

      return m_okButton;
    }

    void Hide()
    {
      m_messBoxDlg.RemoveAllControls();
      m_messBoxDlg.SetCaptionEnabled(false);
      m_messBoxDlg.SetCaptionText("");
      m_messBoxDlg.IsMinimized = true;
      m_frameDlg.IsMinimized = true;
      m_showed = false;
    }
    
    bool IsVisibleDlg() { return !m_messBoxDlg.IsMinimized; }

    void OnNoClicked(object sender, EventArgs e)
    {
      // Both buttons clear the OK button's click handlers and then hide the box.
      m_okButton.ResetClickEventHandler();
      Hide();
    }

    void OnOkClicked(object sender, EventArgs e)
    {
      m_okButton.ResetClickEventHandler();
      Hide();
    }

    void Colorize()
    {
      m_messBoxDlg.SetBackgroundColors(new Color(128,128,128,232));
    }

    void SetLocation()
    {
      if (m_messBoxDlg == null || m_frameDlg == null) {
        return;
      }

      Rectangle windowRect = Controller.g_controller.GetWindowRectangle();
      // The frame is centered in the window rectangle, and the box sits one frame thickness in
      // from the frame's corner.
      int x = windowRect.Left + (windowRect.Width-m_frameDlg.Width)/2;
      int y = windowRect.Top + (windowRect.Height-m_frameDlg.Height)/2;
      m_messBoxDlg.SetLocation(x+m_frameThick, y+m_frameThick);
      m_frameDlg.SetLocation(x, y);
    }

    /// <summary>
    /// Measures with the font of the default button element and also returns that font's line
    /// height.
    /// </summary>
    int GetLength(string p_text, out int p_height)
    {
      Element defaultElement = m_messBoxDlg.GetDefaultElement(ControlType.Button, 0);
      BitmapFont font = m_messBoxDlg.GetFont(defaultElement.FontIndex).Font;
      p_height = font.LineHeight;
      return font.MeasureString(p_text);
    }
  }
}
