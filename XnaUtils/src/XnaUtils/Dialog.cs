/*
 * A dialog drawn in the scene: a rectangle at Location (window-client coordinates) that holds
 * controls, with an optional caption bar across its top and a background of one colour or a
 * four-corner gradient. Controls are placed in the dialog's client coordinates, which start under
 * the caption when it is shown, and Height includes the caption. MessageProc takes the window's
 * messages: mouse messages (the position in window-client coordinates packed in lParam) go to the
 * focused control first and then to the control under the mouse, and a move that neither uses
 * updates which control the mouse is over; key and character messages go to the focused control
 * and then to hot keys. The keyboard focus is one control across all dialogs. New controls copy
 * the dialog's default elements of their type; fonts are the DialogFont slots and textures are
 * slots that name image files.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace XnaUtils
{
    public class Dialog
    {
        public static readonly Color WhiteColorValue = Color.White;
        static Control controlFocus = null;

        DialogFrameWork m_framework;
        List<Control> controlList = new List<Control>();
        List<ElementHolder> defaultElementList = new List<ElementHolder>();
        Dictionary<uint, TextureNode> m_textures = new Dictionary<uint, TextureNode>();
        Control controlMouseOver = null;
        Element captionElement;
        /// <summary>
        /// Set by PrepareIcon: the look the next AddButton gives its button.
        /// </summary>
        Element m_iconElement = null;

        int dialogX, dialogY, width, height;
        bool isMinimized = false;
        bool isModal = false;
        bool priority = false;
        bool canHaveContextMenu = false;
        bool hasCaption = false;
        int captionHeight = 18;
        string captionText = string.Empty;
        string debugName = string.Empty;
        int screenDepth = (int)DialogScreenDepths.DSD_NORMAL;
        bool usingKeyboardInput = false;
        bool usingNonUserEvents = false;
        Color colorTopLeft, colorTopRight, colorBottomLeft, colorBottomRight;
        /// <summary>
        /// 2x2 texture of the corner colours, stretched over the dialog; made again after the
        /// colours change.
        /// </summary>
        Texture2D m_backgroundTexture = null;

        public Dialog(DialogFrameWork p_framework)
        {
            m_framework = p_framework;
            SetBackgroundColors(Color.Transparent);
            InitializeDefaultElements();
        }

        void InitializeDefaultElements()
        {
            Color text = Color.White;
            Element e;

            captionElement = new Element();
            captionElement.SetFont((uint)DialogFont.Segoe_ui_10_normal, text, DrawStringFormat.Left);
            captionElement.TextureColor.Initialize(new Color(40, 60, 110, 230));

            // StaticText: the text, and a panel behind it
            e = new Element();
            e.SetFont(0, text, DrawStringFormat.LeftJustified);
            e.TextureColor.Initialize(Color.Transparent);
            SetDefaultElement(ControlType.StaticText, 0, e);
            e.TextureColor.Initialize(new Color(64, 64, 64, 128));
            SetDefaultElement(ControlType.StaticText, 1, e);

            // Button: the body, and the fill showing hover, press and focus
            e = new Element();
            e.SetFont(0, text, DrawStringFormat.Centered);
            e.TextureColor.Initialize(new Color(70, 70, 84, 230));
            e.TextureColor.States[(int)ControlState.MouseOver] = new Color(96, 96, 120, 240);
            e.TextureColor.States[(int)ControlState.Pressed] = new Color(40, 40, 52, 240);
            SetDefaultElement(ControlType.Button, 0, e);
            e = new Element();
            e.TextureColor.Initialize(Color.Transparent);
            e.TextureColor.States[(int)ControlState.MouseOver] = new Color(255, 255, 255, 40);
            e.TextureColor.States[(int)ControlState.Pressed] = new Color(0, 0, 0, 60);
            e.TextureColor.States[(int)ControlState.Focus] = new Color(255, 255, 255, 24);
            SetDefaultElement(ControlType.Button, 1, e);

            // IconButton: the image as it is
            e = new Element();
            e.SetFont(0, text, DrawStringFormat.Centered);
            e.TextureColor.Initialize(Color.White, Color.White, Color.Transparent);
            SetDefaultElement(ControlType.IconButton, 0, e);

            // CheckBox and RadioButton: the box, and the mark inside it
            e = new Element();
            e.SetFont(0, text, DrawStringFormat.LeftJustified);
            e.TextureColor.Initialize(new Color(70, 70, 84, 230));
            e.TextureColor.States[(int)ControlState.MouseOver] = new Color(96, 96, 120, 240);
            SetDefaultElement(ControlType.CheckBox, 0, e);
            SetDefaultElement(ControlType.RadioButton, 0, e);
            e = new Element();
            e.TextureColor.Initialize(new Color(230, 230, 230, 255));
            SetDefaultElement(ControlType.CheckBox, 1, e);
            SetDefaultElement(ControlType.RadioButton, 1, e);

            // Slider: the track, and the button
            e = new Element();
            e.TextureColor.Initialize(new Color(50, 50, 60, 200));
            SetDefaultElement(ControlType.Slider, 0, e);
            e.TextureColor.Initialize(new Color(170, 170, 190, 255));
            e.TextureColor.States[(int)ControlState.MouseOver] = new Color(210, 210, 230, 255);
            SetDefaultElement(ControlType.Slider, 1, e);

            // ListBox: the box with its rows, and the highlighted rows
            e = new Element();
            e.SetFont(0, text, DrawStringFormat.AlignLeftTop);
            e.TextureColor.Initialize(new Color(30, 30, 40, 200));
            SetDefaultElement(ControlType.ListBox, 0, e);
            e.SetFont(0, Color.Yellow, DrawStringFormat.AlignLeftTop);
            SetDefaultElement(ControlType.ListBox, 1, e);

            // EditBox: the box; the text has its own colour
            e = new Element();
            e.SetFont(0, new Color(16, 16, 16, 255), DrawStringFormat.Left);
            e.TextureColor.Initialize(new Color(235, 235, 235, 255));
            e.TextureColor.States[(int)ControlState.Focus] = Color.White;
            SetDefaultElement(ControlType.EditBox, 0, e);

            // Scrollbar: track, up arrow, down arrow, thumb
            e = new Element();
            e.TextureColor.Initialize(new Color(50, 50, 60, 160));
            SetDefaultElement(ControlType.Scrollbar, 0, e);
            e.TextureColor.Initialize(new Color(110, 110, 130, 230));
            SetDefaultElement(ControlType.Scrollbar, 1, e);
            SetDefaultElement(ControlType.Scrollbar, 2, e);
            e.TextureColor.Initialize(new Color(150, 150, 170, 230));
            SetDefaultElement(ControlType.Scrollbar, 3, e);
        }

        // controls -------------------------------------------------------------------
        public Button AddButton(int id, string text, int x, int y, int w, int h)
        {
            Button control = new Button(this);
            AddControl(control);
            control.ID = id;
            control.SetText(text);
            control.SetLocation(x, y);
            control.SetSize(w, h);
            if (m_iconElement != null)
            {
                control.SetElem(m_iconElement);
                m_iconElement = null;
            }
            return control;
        }

        public EditBox AddEditBox(int id, string text, int x, int y, int w, int h)
        {
            return AddEditBox(id, text, x, y, w, h, false);
        }

        public EditBox AddEditBox(int id, string text, int x, int y, int w, int h, bool isDefault)
        {
            EditBox control = new EditBox(this);
            AddControl(control);
            control.ID = id;
            control.SetLocation(x, y);
            control.SetSize(w, h);
            control.isDefault = isDefault;
            control.SetText(text, false);
            return control;
        }

        public ListBox AddListBox(int id, int x, int y, int w, int h)
        {
            ListBox control = new ListBox(this);
            AddControl(control);
            control.ID = id;
            control.SetLocation(x, y);
            control.SetSize(w, h);
            control.Style = ListBoxStyle.SingleSelection;
            return control;
        }

        public RadioButton AddRadioButton(int id, uint group, string text, int x, int y, int w, int h, bool isChecked)
        {
            RadioButton control = new RadioButton(this);
            AddControl(control);
            control.ID = id;
            control.ButtonGroup = group;
            control.SetText(text);
            control.SetLocation(x, y);
            control.SetSize(w, h);
            control.SetChecked(isChecked, isChecked);
            return control;
        }

        public Slider AddSlider(int id, int x, int y, int w, int h)
        {
            Slider control = new Slider(this);
            AddControl(control);
            control.ID = id;
            control.SetLocation(x, y);
            control.SetSize(w, h);
            return control;
        }

        public StaticText AddStatic(int id, string text, int x, int y, int w, int h)
        {
            StaticText control = new StaticText(this);
            AddControl(control);
            control.ID = id;
            control.SetText(text);
            control.SetLocation(x, y);
            control.SetSize(w, h);
            return control;
        }

        public void AddControl(Control p_control)
        {
            InitializeControl(p_control);
            // into a copy: the rendering thread reads the list without a lock, and a list being
            // added to can show it a slot not yet filled
            List<Control> controls = new List<Control>(controlList);
            controls.Add(p_control);
            controlList = controls;
        }

        /// <summary>
        /// Gives the control copies of the default elements of its type.
        /// </summary>
        internal void InitializeControl(Control p_control)
        {
            foreach (ElementHolder holder in defaultElementList)
                if (holder.ControlType == p_control.controlType)
                    p_control.SetElement(holder.ElementIndex, holder.Element.Clone());
            p_control.OnInitialize();
        }

        public void RemoveAllControls()
        {
            if (controlFocus != null && controlFocus.Parent == this)
                ClearFocus();
            controlList = new List<Control>(); // a new list: the rendering thread may be drawing the old one
            controlMouseOver = null;
        }

        /// <summary>
        /// The topmost visible control containing the point (client coordinates); disabled
        /// controls count only with p_includeDisabled.
        /// </summary>
        public Control GetControlAtPoint(Point p_point, bool p_includeDisabled)
        {
            for (int i = controlList.Count - 1; i >= 0; i--)
            {
                Control c = controlList[i];
                if (c.IsVisible && (p_includeDisabled || c.IsEnabled) && c.ContainsPoint(p_point))
                    return c;
            }
            return null;
        }

        internal void ClearRadioButtonGroup(uint p_group)
        {
            foreach (Control c in controlList)
            {
                RadioButton radio = c as RadioButton;
                if (radio != null && radio.ButtonGroup == p_group)
                    radio.SetChecked(false, false);
            }
        }

        // focus ------------------------------------------------------------------------
        public static void RequestFocus(Control p_control)
        {
            if (controlFocus == p_control || !p_control.CanHaveFocus)
                return;
            if (controlFocus != null)
                controlFocus.OnFocusOut();
            p_control.OnFocusIn();
            controlFocus = p_control;
        }

        public static void ClearFocus()
        {
            if (controlFocus != null)
                controlFocus.OnFocusOut();
            controlFocus = null;
        }

        /// <summary>
        /// Clears the focus only if p_control has it.
        /// </summary>
        public static void ClearFocus(Control p_control)
        {
            if (controlFocus == p_control)
                ClearFocus();
        }

        // properties -------------------------------------------------------------------
        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public Point Location
        {
            get { return new Point(dialogX, dialogY); }
        }

        /// <summary>
        /// A minimized dialog is neither drawn nor given messages.
        /// </summary>
        public bool IsMinimized
        {
            get { return isMinimized; }
            set { isMinimized = value; }
        }

        public bool IsModal
        {
            get { return isModal; }
            set { isModal = value; }
        }

        public bool Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        public bool CanHaveContextMenu
        {
            get { return canHaveContextMenu; }
            set { canHaveContextMenu = value; }
        }

        public int CaptionHeight
        {
            get { return captionHeight; }
            set { captionHeight = value; }
        }

        /// <summary>
        /// How far the client area starts below Location: the caption height while the caption
        /// is shown.
        /// </summary>
        internal int CaptionOffset
        {
            get { return hasCaption ? captionHeight : 0; }
        }

        public string DebugName
        {
            get { return debugName; }
            set { debugName = value; }
        }

        /// <summary>
        /// Drawing order among the dialogs of a view: higher depths are drawn first, lower ones on
        /// top of them.
        /// </summary>
        public int ScreenDepth
        {
            get { return screenDepth; }
            set { screenDepth = value; }
        }

        public bool IsUsingKeyboardInput
        {
            get { return usingKeyboardInput; }
        }

        public bool IsUsingNonUserEvents
        {
            get { return usingNonUserEvents; }
        }

        // layout and looks ---------------------------------------------------------------
        public void SetLocation(int x, int y)
        {
            dialogX = x;
            dialogY = y;
        }

        public void SetSize(int w, int h)
        {
            width = w;
            height = h;
        }

        public void SetCaptionEnabled(bool p_enable)
        {
            hasCaption = p_enable;
        }

        public void SetCaptionText(string p_text)
        {
            captionText = p_text;
        }

        public void SetBackgroundColors(Color p_color)
        {
            SetBackgroundColors(p_color, p_color, p_color, p_color);
        }

        public void SetBackgroundColors(Color p_topLeft, Color p_topRight, Color p_bottomLeft, Color p_bottomRight)
        {
            colorTopLeft = p_topLeft;
            colorTopRight = p_topRight;
            colorBottomLeft = p_bottomLeft;
            colorBottomRight = p_bottomRight;
            m_backgroundTexture = null;
        }

        /// <summary>
        /// A copy of the default element of a control type and part, or null if there is none.
        /// </summary>
        public Element GetDefaultElement(ControlType p_type, uint p_index)
        {
            foreach (ElementHolder holder in defaultElementList)
                if (holder.ControlType == p_type && holder.ElementIndex == p_index)
                    return holder.Element.Clone();
            return null;
        }

        /// <summary>
        /// Stores a copy, which controls added later start from.
        /// </summary>
        public void SetDefaultElement(ControlType p_type, uint p_index, Element p_element)
        {
            ElementHolder holder;
            holder.ControlType = p_type;
            holder.ElementIndex = p_index;
            holder.Element = p_element.Clone();
            for (int i = 0; i < defaultElementList.Count; i++)
            {
                if (defaultElementList[i].ControlType == p_type && defaultElementList[i].ElementIndex == p_index)
                {
                    defaultElementList[i] = holder;
                    return;
                }
            }
            defaultElementList.Add(holder);
        }

        /// <summary>
        /// The font of a DialogFont slot, from the media file named after it
        /// (Segoe_ui_10_normal is Segoe_ui_10.xml).
        /// </summary>
        public FontNode GetFont(uint p_index)
        {
            string file = ((DialogFont)p_index).ToString().Replace("_normal", string.Empty) + ".xml";
            return DialogResourceManager.GetGlobalInstance().GetFont(file);
        }

        /// <summary>
        /// Points a texture slot at an image file, given by path or by name in the media folders.
        /// </summary>
        public void SetTexture(uint p_index, string p_fileName)
        {
            TextureNode node = DialogResourceManager.GetGlobalInstance().GetTextureNode(p_fileName);
            lock (m_textures) // the rendering thread reads the slots while a dialog is set up
                m_textures[p_index] = node;
        }

        /// <summary>
        /// The node of a texture slot, or null for a slot without an image.
        /// </summary>
        public TextureNode GetTexture(uint p_index)
        {
            TextureNode node;
            lock (m_textures)
                m_textures.TryGetValue(p_index, out node);
            return node;
        }

        /// <summary>
        /// Loads an image into a texture slot and makes the next AddButton an image button that
        /// shows its top left p_width x p_height pixels.
        /// </summary>
        public void PrepareIcon(string p_fileName, int p_width, int p_height, uint p_index)
        {
            SetTexture(p_index, p_fileName);
            m_iconElement = GetDefaultElement(ControlType.Button, 0);
            m_iconElement.SetTexture(p_index, new Rectangle(0, 0, p_width, p_height));
            m_iconElement.TextureColor.Initialize(Color.White, new Color(255, 255, 255, 96), Color.Transparent);
        }

        // drawing -----------------------------------------------------------------------
        /// <summary>
        /// Draws the element's texture part, or without an image a rectangle of its texture
        /// colour, over a rectangle in client coordinates.
        /// </summary>
        public void DrawSprite(Element p_element, Rectangle p_rect)
        {
            Color color = p_element.TextureColor.Current;
            if (color.A == 0)
                return;
            p_rect.Offset(dialogX, dialogY + CaptionOffset);
            DialogResourceManager manager = DialogResourceManager.GetGlobalInstance();
            TextureNode node = GetTexture(p_element.TextureIndex);
            if (node == null)
                manager.Sprite.Draw(manager.WhiteTexture, Tools.ConvertRectangle(p_rect), null, color);
            else
                manager.Sprite.Draw(manager.GetTexture(node), Tools.ConvertRectangle(p_rect), Tools.ConvertRectangle(p_element.textureRect), color);
        }

        public void DrawString(string p_text, Element p_element, Rectangle p_rect)
        {
            DrawString(p_text, p_element, p_rect, DrawTextStyle.NoShadow);
        }

        public void DrawString(string p_text, Element p_element, Rectangle p_rect, bool p_shadow)
        {
            DrawString(p_text, p_element, p_rect, p_shadow ? DrawTextStyle.Shadow : DrawTextStyle.NoShadow);
        }

        /// <summary>
        /// Draws the text in the element's font colour, placed in the rectangle (client
        /// coordinates) by the element's string format; the shadow styles first draw it one pixel
        /// down and right in black or yellow, and SemiTransparentShadow draws both at half alpha.
        /// </summary>
        public void DrawString(string p_text, Element p_element, Rectangle p_rect, DrawTextStyle p_style)
        {
            Color color = p_element.FontColor.Current;
            if (color.A == 0 || p_text == null || p_text.Length == 0)
                return;
            p_rect.Offset(dialogX, dialogY + CaptionOffset);
            BitmapFont font = GetFont(p_element.FontIndex).Font;

            int x = p_rect.X;
            int y = p_rect.Y;
            if ((p_element.stringFormat & DrawStringFormat.HAlignCenter) != 0)
                x += (p_rect.Width - font.MeasureString(p_text)) / 2;
            else if ((p_element.stringFormat & DrawStringFormat.HAlignRight) != 0)
                x = p_rect.Right - font.MeasureString(p_text);
            if ((p_element.stringFormat & DrawStringFormat.VAlignCenter) != 0)
                y += (p_rect.Height - font.LineHeight) / 2;
            else if ((p_element.stringFormat & DrawStringFormat.VAlignBottom) != 0)
                y = p_rect.Bottom - font.LineHeight;

            Color shadow = new Color(0, 0, 0, color.A);
            switch (p_style)
            {
                case DrawTextStyle.ShadowYellow:
                    shadow = new Color(255, 255, 0, color.A);
                    break;
                case DrawTextStyle.SemiTransparentShadow:
                    color.A /= 2;
                    shadow.A = color.A;
                    break;
            }
            if (p_style != DrawTextStyle.NoShadow)
                font.DrawString(x + 1, y + 1, shadow, "{0}", p_text);
            font.DrawString(x, y, color, "{0}", p_text);
        }

        /// <summary>
        /// Fills a rectangle with one colour, in client coordinates of the dialog when
        /// p_dialogRelative (without the caption offset) or else in window coordinates.
        /// </summary>
        public void DrawSolidRectangle(Rectangle p_rect, Color p_color, bool p_dialogRelative)
        {
            DrawSolidRectangle(p_rect, p_color, p_dialogRelative, DialogResourceManager.GetGlobalInstance().Sprite);
        }

        public void DrawSolidRectangle(Rectangle p_rect, Color p_color, bool p_dialogRelative, SpriteBatch p_sprite)
        {
            if (p_dialogRelative)
                p_rect.Offset(dialogX, dialogY);
            p_sprite.Draw(DialogResourceManager.GetGlobalInstance().WhiteTexture, Tools.ConvertRectangle(p_rect), null, p_color);
        }

        /// <summary>
        /// The text shortened to fit p_maxWidth pixels in the font, ending in "..." when cut; an
        /// empty string when not even that fits.
        /// </summary>
        public string TextNormalize(string p_text, int p_maxWidth, BitmapFont p_font)
        {
            if (p_font.MeasureString(p_text) <= p_maxWidth)
                return p_text;
            const string ellipsis = "...";
            for (int length = p_text.Length - 1; length > 0; length--)
            {
                string cut = p_text.Substring(0, length) + ellipsis;
                if (p_font.MeasureString(cut) <= p_maxWidth)
                    return cut;
            }
            return string.Empty;
        }

        public void OnRender(float elapsedTime)
        {
            if (isMinimized)
                return;
            DialogResourceManager manager = DialogResourceManager.GetGlobalInstance();
            manager.Sprite.Begin(SpriteSortMode.FrontToBack, BlendState.AlphaBlend);

            if (colorTopLeft.A > 0 || colorTopRight.A > 0 || colorBottomLeft.A > 0 || colorBottomRight.A > 0)
            {
                if (m_backgroundTexture == null)
                {
                    m_backgroundTexture = new Texture2D(m_framework.Device, 2, 2, false, SurfaceFormat.Color);
                    m_backgroundTexture.SetData<uint>(new uint[] { colorTopLeft.PackedValue, colorTopRight.PackedValue,
                                                                   colorBottomLeft.PackedValue, colorBottomRight.PackedValue });
                }
                manager.Sprite.Draw(m_backgroundTexture, new Microsoft.Xna.Framework.Rectangle(dialogX, dialogY, width, height), null, Color.White);
            }

            if (hasCaption)
            {
                Rectangle rect = new Rectangle(0, -captionHeight, width, captionHeight);
                captionElement.TextureColor.Blend(ControlState.Normal, elapsedTime);
                captionElement.FontColor.Blend(ControlState.Normal, elapsedTime);
                DrawSprite(captionElement, rect);
                rect.Offset(5, 0);
                DrawString(captionText, captionElement, rect, DrawTextStyle.Shadow);
            }

            // A control's render event may add controls, so the list is read by index.
            List<Control> controls = controlList;
            for (int i = 0; i < controls.Count; i++)
                controls[i].Render(m_framework.Device, elapsedTime);

            manager.Sprite.End();
        }

        // messages -------------------------------------------------------------------------
        public virtual bool MessageProc(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (isMinimized)
                return false;

            Control focus = controlFocus;
            bool focusHere = focus != null && focus.Parent == this && focus.IsEnabled;

            switch (msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                case NativeMethods.WindowMessage.KeyUp:
                case NativeMethods.WindowMessage.SystemKeyDown:
                case NativeMethods.WindowMessage.SystemKeyUp:
                case NativeMethods.WindowMessage.Character:
                    if (focusHere && focus.HandleKeyboard(msg, wParam, lParam))
                        return true;
                    if (msg == NativeMethods.WindowMessage.KeyDown)
                    {
                        Keys key = (Keys)wParam.ToInt32();
                        foreach (Control c in controlList)
                        {
                            if (c.hotKey == key && key != Keys.None && c.IsVisible && c.IsEnabled)
                            {
                                c.OnHotKey();
                                return true;
                            }
                        }
                    }
                    return false;
            }

            if (msg < NativeMethods.WindowMessage.MouseMove || NativeMethods.WindowMessage.MouseLast < msg)
                return false;

            uint packed = (uint)lParam.ToInt64();
            Point pt = new Point(NativeMethods.LoWord(packed), NativeMethods.HiWord(packed));
            // The wheel message carries screen coordinates.
            if (msg == NativeMethods.WindowMessage.MouseWheel && m_framework.Form != null)
                pt = m_framework.Form.PointToClient(pt);
            pt.Offset(-dialogX, -dialogY - CaptionOffset);

            if (focusHere && focus.HandleMouse(msg, pt, wParam, lParam))
                return true;
            Control control = GetControlAtPoint(pt, false);
            if (control != null && control != focus && control.HandleMouse(msg, pt, wParam, lParam))
                return true;
            // A click beside every control takes the focus from this dialog's control.
            if (control == null && focusHere && msg == NativeMethods.WindowMessage.LeftButtonDown)
                ClearFocus();
            if (msg == NativeMethods.WindowMessage.MouseMove)
                OnMouseMove(pt);
            return false;
        }

        /// <summary>
        /// Tells the controls the mouse leaves and enters at this client point.
        /// </summary>
        protected void OnMouseMove(Point pt)
        {
            Control control = GetControlAtPoint(pt, false);
            if (control == controlMouseOver)
                return;
            if (controlMouseOver != null)
                controlMouseOver.OnMouseExit();
            controlMouseOver = control;
            if (control != null)
                control.OnMouseEnter();
        }
    }
}
