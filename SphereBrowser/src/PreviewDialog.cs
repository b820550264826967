/*
 * Shows a preview panel docked at the top-right of the window for the current file entity: a
 * thumbnail, its description, an editable tag line and, for folders, the path, file count and
 * direct size. Two DockingDialogs are layered, a frame dialog and a content dialog inset by
 * m_frameThick on each side, and SetSize, CalculateLocation and SetVisible each apply to both.
 * SetIcon swaps the thumbnail through SetIconPath and then calls RefreshTexts, which decides which
 * controls show for the new entity; WriteDirEntityInfo fills the folder lines separately. Tag
 * edits, from the edit box or from the tag list, go back through the entity's
 * EntityManager.RefreshMyTags, which may rewrite the string.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using  PhysicsManagement;
using Microsoft.Xna.Framework.GamerServices;
using XnaUtils;
using Main;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Button = XnaUtils.Button;
using ListBox = XnaUtils.ListBox;

namespace SphereBrowser {
	class PreviewDialog : IPreviewDlg {
		DockingDialog m_previewDlg = null;
		DockingDialog m_frameDlg = null;
		IconButton m_myIcon;
		static int m_frameThick = 6;
		static int m_placeWidth = 240;
		static int m_upperGap = 10;
		static int m_rightGap = 10;
		/// <summary>
		/// Static initialisers run in textual order, so this and m_iconHeight must stay below the
		/// fields they read; here 240 - 2*6 - 10 = 218.
		/// </summary>
		static int m_iconWidth = m_placeWidth - 2 * m_frameThick - m_rightGap;
		/// <summary>
		/// Keeps a 256:341 aspect, so 218*341/256 = 290 after integer division, the tallest the
		/// thumbnail may grow.
		/// </summary>
		static int m_iconHeight = (m_iconWidth * 341) / 256;
		int m_captionHeight = 18;
		/// <summary>
		/// Height of the shown thumbnail; SetIconPath lowers it for wide images and resets it to
		/// m_iconHeight when there is no image.
		/// </summary>
		int m_iconCurrentHeight = m_iconHeight;
		Size m_winSize;
		StaticText m_stTitle1, m_stTitle2, m_stTitle3;
		StaticText m_stText1, m_stText2, m_stText3, m_stText4;
		EditBox m_tagsEditbox;
		Button m_listButton;
		ListBox m_tagsListbox;
		int m_titleIndent = 4;
		int m_textIndent = 8;

		/// <summary>
		/// Outer size of the frame dialog: 230 wide and 290 + 98 + 12 = 400 high, with the caption
		/// added on top in DialogSize and SetSize.
		/// </summary>
		int m_width = m_placeWidth - m_rightGap;
		int m_height = m_iconHeight + 98 + 2 * m_frameThick;
		int m_tagsListboxHeight = 182;
		int m_tagsListboxWidth = 140;
		/// <summary>
		/// Entity whose thumbnail and texts are shown; null means nothing is shown, and the tag
		/// handlers dereference it whenever the tag controls are visible.
		/// </summary>
		FileEntity m_lastEntity = null;
		/// <summary>
		/// Folder last written by WriteDirEntityInfo, used to skip rewriting the same folder;
		/// RefreshTexts clears it so the next folder call writes again.
		/// </summary>
		DirEntity m_lastDirEntity = null;
		TagsDialog m_tagsDialog = null;
		/// <summary>
		/// Chooses what the tag button does: true opens a TagsDialog, false toggles the inline list
		/// of common tags.
		/// </summary>
		bool m_useTagsDialog = true;
		XnaRM.RenderingView m_renderingView;

		/// <summary>
		/// Outer size including the caption, 230 x 418 with the current constants; the tag dialog
		/// is sized from it.
		/// </summary>
		public override Size DialogSize {
			get {
				Size size = new Size(m_width, m_height + m_captionHeight);
				return size;
			}
		}
		public override Size DialogGaps {
			get {
				Size size = new Size(m_rightGap, m_upperGap);
				return size;
			}
		}

		/// <summary>
		/// Location and size are set before the dialogs join the view, and the controls are created
		/// last because the tag list is placed from m_previewDlg.Height, which SetSize has just
		/// fixed.
		/// </summary>
		public PreviewDialog(XnaRM.RenderingView p_renderingView) {
			m_renderingView = p_renderingView;
			m_previewDlg = new DockingDialog(p_renderingView.DialogFramework);
			m_frameDlg = new DockingDialog(p_renderingView.DialogFramework);
			m_winSize = Main.Controller.g_controller.GetWindowClientSize();
			CalculateLocation();
			SetSize();
			Colorize();
			m_previewDlg.CaptionHeight = m_captionHeight;
			m_previewDlg.SetCaptionEnabled(true);
			m_previewDlg.SetCaptionText("Preview");

			m_previewDlg.NeglectMouseEvent = false;

			m_previewDlg.SwallowMouseEvent = true;
			m_previewDlg.CanHaveContextMenu = true;

			m_frameDlg.SwallowMouseEvent = true;
			m_frameDlg.ScreenDepth = 5;     // this is for the frame color - it MUST be on top because of .9 alpha
			m_previewDlg.ScreenDepth = 4;    // this is for the preview plane on the top with alphas
			p_renderingView.AddDialog(m_frameDlg);
			p_renderingView.AddDialog(m_previewDlg);
			m_previewDlg.DebugName = "PreviewDialog";
			m_frameDlg.DebugName = "PreviewFrame";
			m_previewDlg.IsMinimized = false;
			m_frameDlg.IsMinimized = false;
			CreateIcon();
			CreateStaticTexts();
			m_frameDlg.BuildFrame();
		}

		private void CreateStaticTexts() {
			// Width inside the frame, 230 - 12 = 218; controls are right-aligned against it, e.g.
			// the button lands at 218 - 86 - 2 = 130.
			int innerWidth=m_width-2*m_frameThick;
			int buttonWidth =86;
			string specialCharDescription = new string((char)0x01fe, 1);
			Element elem1, elem2;
			Color col1, col2;
			// The text block starts 10 pixels below the full thumbnail height (300 here); the
			// folder block at commonY3 = 331 shares the area with the tag controls, and
			// RefreshTexts and WriteDirEntityInfo switch which titles show.
			int commonY = m_iconHeight+10;
			int commonY3 = commonY + 31;
			// Default static-text element 1 gets a grey normal color and is stored as default
			// element 0.
			Element elem3 = m_previewDlg.GetDefaultElement(ControlType.StaticText, (uint)1);
			elem3.TextureColor.States[(int)ControlState.Normal] = new Color(135,135,135, 222);
			m_previewDlg.SetDefaultElement(ControlType.StaticText, (uint)0, elem3);
			string buttonDescr = m_useTagsDialog ? "Edit tags" : "Common " + specialCharDescription;
			m_listButton = m_previewDlg.AddButton(26, buttonDescr, innerWidth-buttonWidth-1*2, commonY+32, buttonWidth, 20);
			m_listButton.IsVisible = false;
			m_listButton.IsEnabled = true;
			m_listButton.Click += new EventHandler(OnDownListButtonClick);
			// Placed at the preview dialog's height minus the caption and right-aligned with half
			// the text indent; it stays hidden until OnDownListButtonClick fills it.
			m_tagsListbox = m_previewDlg.AddListBox(27, 
				innerWidth-m_textIndent/2-m_tagsListboxWidth,
				m_previewDlg.Height-m_captionHeight,
				m_tagsListboxWidth, m_tagsListboxHeight);
			m_tagsListbox.IsVisible = false;
			m_tagsListbox.HideScrollbar = false;
			m_tagsListbox.Style = ListBoxStyle.SingleSelection;
			m_tagsListbox.IsEnabled  = true;
			m_tagsListbox.Selection += new EventHandler(TagsListboxSelection);
			col1 = new Color(204, 204, 255, 230);
			col2 = new Color(204, 204, 204, 255);
			// All three titles share one element built from the default button element: font 0,
			// centered at the top, color col1.
			elem2 = m_previewDlg.GetDefaultElement(ControlType.Button, (uint)0);
			elem2.FontIndex = 0;
			elem2.stringFormat = DrawStringFormat.AlignCenterTop;
			elem2.FontColor.Initialize(col1);
			
			m_stTitle1 = m_previewDlg.AddStatic(11, "Description", m_titleIndent, commonY, innerWidth-m_titleIndent, 10);
			m_stTitle2 = m_previewDlg.AddStatic(12, "Tags", m_titleIndent, commonY+35, innerWidth - m_titleIndent, 10);
			m_stTitle3 = m_previewDlg.AddStatic(13, "Folder Information", m_titleIndent, commonY3, innerWidth-m_titleIndent, 10);
			m_stTitle3.IsVisible = false;
			m_stTitle1.SetElem(elem2);
			m_stTitle2.SetElem(elem2);
			m_stTitle3.SetElem(elem2);

			// Body texts start from the title element and switch to font 1, left-top alignment and
			// grey col2; WriteDirEntityInfo measures paths with the same font 1.
			elem1 = elem2.Clone();
			elem1.FontIndex = 1;
			elem1.FontColor.Initialize(col2);
			elem1.SetFont(1, col2, DrawStringFormat.AlignLeftTop);

			m_stText1 = m_previewDlg.AddStatic(21, "", m_textIndent, commonY+15, innerWidth-m_textIndent, 8);
			m_stText1.SetElem(elem1);
			m_tagsEditbox = m_previewDlg.AddEditBox(25, "", m_textIndent/2, commonY+53, innerWidth-m_textIndent, 30);
			m_stText2 = m_previewDlg.AddStatic(22, "", m_textIndent, commonY3+15, innerWidth-m_textIndent, 8);
			m_stText2.SetElem(elem1);
			m_stText3 = m_previewDlg.AddStatic(23, "", m_textIndent, commonY3+15+12, innerWidth-m_textIndent, 8);
			m_stText3.SetElem(elem1);
			m_stText4 = m_previewDlg.AddStatic(24, "", m_textIndent, commonY3+15+12+12, innerWidth-m_textIndent, 8);
			m_stText4.SetElem(elem1);
			m_tagsEditbox.Enter +=new EventHandler(TagsEditboxEnter);
			m_tagsEditbox.MouseLeftClick +=new EventHandler(TagsEditboxMouseLeftClick);
			// m_lastEntity is still null here, so this hides the entity controls until SetIcon
			// supplies one.
			RefreshTexts();
		}
		/// <summary>
		/// Appends the chosen tag after a space, hides the list and passes the result to
		/// RefreshMyTags, which may rewrite it through ref; a true return puts the rewritten tags
		/// back. An empty item text only closes the list.
		/// </summary>
		private void TagsListboxSelection(object sender, EventArgs e) {
			ListBoxItem lbi = m_tagsListbox.GetSelectedItem();
			if(lbi.ItemText.Length>0) {
				string tagsToTheEnd = m_tagsEditbox.GetTextCopy();
				tagsToTheEnd = tagsToTheEnd + " " + lbi.ItemText;
				m_tagsEditbox.SetText(tagsToTheEnd, true);
				m_tagsListbox.IsVisible = false;
				m_tagsEditbox.SetText(tagsToTheEnd, false);
				if(m_lastEntity.EntityManager.RefreshMyTags(m_lastEntity, ref tagsToTheEnd))
					m_tagsEditbox.SetText(tagsToTheEnd, true);
			} else {
				m_tagsListbox.IsVisible = false;
			}
		}
		/// <summary>
		/// In dialog mode the TagsDialog is built once, sized to DialogSize minus the frame on each
		/// side (218 x 406), and reused for later entities. Otherwise the click toggles the list,
		/// filling it with the common tags for the entity's URL minus those already typed (split on
		/// spaces); with no tags nothing is shown.
		/// </summary>
		private void OnDownListButtonClick(object sender, EventArgs e) {
			if(m_useTagsDialog) {
				if(m_tagsDialog==null) {
					Size ds = DialogSize;
					ds.Width-=2*m_frameThick;
					ds.Height-=2*m_frameThick;

					m_tagsDialog = new TagsDialog(m_renderingView, ds, m_previewDlg.Location);
				}
				m_listButton.Refresh();
				m_tagsDialog.SetEntity(m_lastEntity, this);
				m_tagsDialog.ShowDialog(true);
			} else {
				if(m_tagsListbox.IsVisible==true)
					m_tagsListbox.IsVisible=false;
				else {
					List<string> tagsList = new List<string>();
					SphereBrowser.g_sphereBrowserWidget.MyEntityManager.GetCommonDeliciousTagsList(m_lastEntity.URL, ref tagsList);
					if(tagsList.Count>0) {
						string initialTags = m_tagsEditbox.GetTextCopy();
						List<string> tagsAdded = Base.StringDivider(initialTags, ' ');
						m_tagsListbox.Clear();
						// One placeholder object is attached to every item; selection reads only
						// the item text.
						object obj = new object();
						foreach(string s in tagsList) {
							if(tagsAdded!=null && tagsAdded.Contains(s))
								continue;
							else
								m_tagsListbox.AddItem(s, obj);
						}
						Rectangle rect = SphereBrowser.g_sphereBrowserWidget.GetClipboardRectangle();
						// List height follows the widget's clipboard rectangle plus the frame,
						// capped at 182.
						m_tagsListbox.SetSize(m_tagsListboxWidth, Math.Min(rect.Height+m_frameThick, m_tagsListboxHeight));
						m_tagsListbox.IsVisible=true;
					}
				}
			}
		}
		public override void EscPressed() {
			m_tagsListbox.IsVisible = false;
		}
		private void TagsEditboxMouseLeftClick(object sender, EventArgs e) {
			Main.Controller.g_controller.HideContextMenu();
			m_tagsListbox.IsVisible = false;
		}

		/// <summary>
		/// Commits the typed tags: the text is set back, RefreshMyTags may rewrite it through ref,
		/// and a true return puts that version in the box.
		/// </summary>
		private void TagsEditboxEnter(object sender, EventArgs e) {
			EditBox ebox = sender as EditBox;
			string entry = ebox.Text;
			ebox.SetText(entry,false);
			if(m_lastEntity.EntityManager.RefreshMyTags(m_lastEntity, ref entry))
				ebox.SetText(entry,true);
		}

		/// <summary>
		/// Sets control visibility for m_lastEntity; with an entity the folder lines are hidden and
		/// m_lastDirEntity is reset so the next WriteDirEntityInfo call writes them instead of
		/// skipping.
		/// </summary>
		internal void RefreshTexts() {
			int commonY = m_iconCurrentHeight + 10;
			if(null==m_lastEntity) {
				m_stText1.IsVisible = false;
				m_tagsEditbox.IsVisible = false;
				m_listButton.IsVisible = false;
				m_tagsListbox.IsVisible = false;
				m_stTitle1.IsVisible = false;
				m_stTitle2.IsVisible = false;
			}
			else {
				m_stTitle1.IsVisible = true;
				m_stTitle2.IsVisible = true;
				m_stTitle3.IsVisible = false;
				m_stText2.IsVisible = false;
				m_stText3.IsVisible = false;
				m_stText4.IsVisible = false;
				m_lastDirEntity = null;
				if(m_lastEntity.UrlReady) {
					m_stText1.SetText(m_lastEntity.UrlDescription);
					m_tagsEditbox.SetText(m_lastEntity.UrlKeywords, false);
					m_stText1.IsVisible = true;
					m_tagsEditbox.IsVisible = true;
					// The tag button appears only for entities whose parent name contains
					// "del.icio.us".
					m_listButton.IsVisible = m_lastEntity.Parent.Name.Contains("del.icio.us");
					m_tagsListbox.IsVisible = false;
				}
				else {	// no description and tags yet: the last entity's are not shown for this one
					m_stText1.IsVisible = false;
					m_tagsEditbox.IsVisible = false;
					m_listButton.IsVisible = false;
					m_tagsListbox.IsVisible = false;
				}
			}
		}

		/// <summary>
		/// Loads the default thumbnail texture into slot 1 and creates the icon button hidden;
		/// SetIconPath later replaces the texture and sets its real size.
		/// </summary>
		void CreateIcon() {
			string resPath = @"Thumb_default.dds";
			m_previewDlg.SetTexture(1, resPath);
			Element elem = m_previewDlg.GetDefaultElement(ControlType.IconButton, (uint)0);
			elem.SetTexture(1,new Rectangle(0,0,256,256));
			elem.TextureColor.States[0] = new Color(255,255,255,255);
			m_myIcon = m_previewDlg.AddIconButton(1, "", 0, 0, 128, 128);
			m_myIcon.IsVisible = false;
		}

		/// <summary>
		/// A null entity clears the preview only if something was shown; a new entity gets its
		/// thumbnail path (size 512) from the preview manager and the texts are refreshed, while
		/// the same entity again does nothing.
		/// </summary>
		public override void SetIcon(FileEntity p_fileEntity) {
			if(null==p_fileEntity) {
				if(null!=m_lastEntity) {
					SetIconPath("");
					m_lastEntity = null;
					RefreshTexts();
				}
			} else {
				if(m_lastEntity != p_fileEntity) {
					string tmbPath = p_fileEntity.EntityManager.PreviewManager.GenerateThumbPath(p_fileEntity.URL, 512, p_fileEntity.IsReferenceEntity); 
					SetIconPath(tmbPath);
					m_lastEntity = p_fileEntity;
					RefreshTexts();
				}
			}
		}

		private void SetIconPath(string p_path) {
			// Empty or missing paths, paths of 260 or more characters, or a folder part over 247
			// characters all fall back to hiding the icon.
			bool path_ok = p_path!=null && p_path.Length>0 && p_path.Length<260 && File.Exists(p_path);                      
			if(path_ok) {	// path is OK
				if(Path.GetDirectoryName(p_path).Length>247) path_ok = false;
			}
			if(path_ok) {	
				// The image is opened only to read its pixel size and is disposed right after.
				Image img = Image.FromFile(p_path);
				m_previewDlg.SetTexture(1, p_path);
				Element elem = m_previewDlg.GetDefaultElement(ControlType.IconButton, (uint)0);
				elem.SetTexture(1,new Rectangle(0,0,IconButton.GetSpecialSize(img.Width),IconButton.GetSpecialSize(img.Height)));
				m_myIcon.SetElem(elem);
				// Scales the height to the 218-pixel width, capped at m_iconHeight: 512x384 gives
				// 384*218/512 = 163, while 300x600 gives 436 and is capped to 290.
				m_iconCurrentHeight = Math.Min(img.Height*m_iconWidth/img.Width, m_iconHeight);
				img.Dispose();
				m_myIcon.SetSize(m_iconWidth, m_iconCurrentHeight);
				m_myIcon.IsVisible = true;
			} else {
				m_iconCurrentHeight = m_iconHeight;
				m_myIcon.IsVisible = false;
			}
		}
		/// <summary>
		/// Writes the folder block: the path, or only the name when the path is wider than the text
		/// line in font 1, then the direct file count and total size. The same folder twice is
		/// skipped; null hides the block and forgets the folder.
		/// </summary>
		public override void WriteDirEntityInfo(DirEntity p_dirEntity) {
			string str = "";
			if(null!=p_dirEntity) {
				if(p_dirEntity==m_lastDirEntity ||
					!Path.IsPathRooted(p_dirEntity.CleanURL))	  // if it is not a rooted path, like the "Recent" faked dir would be
					return; 
				str = "Path: " + p_dirEntity.CleanURL;
				XNAExtras.BitmapFont font = m_previewDlg.GetFont(1).Font;
				if(font.MeasureString(str)>m_stText3.Width)
					str = "Name: " + Path.GetFileName(p_dirEntity.CleanURL);
				m_stText2.SetText(str);
				m_stText2.IsVisible = true;

				bool exists = Directory.Exists(p_dirEntity.CleanURL);
				DirectoryInfo dirInf = new DirectoryInfo(p_dirEntity.CleanURL);
				str = "Contains ";
				str+=exists ? dirInf.GetFiles().Length.ToString() : "0" ;
				str+=" file(s)";
				
				m_stText3.SetText(str);
				m_stText3.IsVisible = true;
				m_stTitle3.IsVisible = true;

				// Only files directly in the folder are summed; subfolders are not walked.
				long sz = 0;
				if(exists) {
					FileInfo[] files = dirInf.GetFiles();
					foreach(FileInfo fi in files)
						sz+= fi.Length;
				}
				string uom = "Byte(s)";
				// Each step runs only above 8192 and divides by 1024 rounding to nearest:
				// 10,000,000 bytes becomes 9766 KB, then (9766+512)/1024 = 10 MByte(s).
				if(sz>8*1024) { sz=(sz+512)/1024; uom="KByte(s)";}
				if(sz>8*1024) { sz=(sz+512)/1024; uom="MByte(s)";}
				if(sz>8*1024) { sz=(sz+512)/1024; uom="GByte(s)";}
				str = string.Format("Total direct size: {0} {1}", sz.ToString(), uom);
				m_stText4.SetText(str);
				m_stText4.IsVisible = true;
				m_lastDirEntity = p_dirEntity;
			} else {
				m_stText2.SetText(str);
				m_stText2.IsVisible = false;
				m_stText3.SetText(str);
				m_stText3.IsVisible = false;
				m_stText4.SetText(str);
				m_stText4.IsVisible = false;
				m_stTitle3.IsVisible = false;
				m_lastDirEntity = null;
			}
		}
		private void Colorize() {
			m_previewDlg.SetBackgroundColors(new Color(128,128,128,232));
		}
		/// <summary>
		/// The content dialog is inset by m_frameThick on every side of the frame; returns early if
		/// either dialog is missing.
		/// </summary>
		public void SetSize() {
			if(null==m_previewDlg || null==m_frameDlg)
				return;
			m_previewDlg.SetSize(m_width-2*m_frameThick, m_height+m_captionHeight-2*m_frameThick);
			m_frameDlg.SetSize(m_width, m_height+m_captionHeight);
		}
		/// <summary>
		/// Anchors the frame m_rightGap from the right and m_upperGap from the top of the last
		/// known client size, with the content dialog shifted inward by the frame thickness.
		/// </summary>
		public void CalculateLocation() {
			if(null==m_previewDlg || null==m_frameDlg)
				return;
			m_previewDlg.SetLocation(m_winSize.Width-m_rightGap-m_width+m_frameThick,
									m_upperGap+m_frameThick);
			m_frameDlg.SetLocation(m_winSize.Width-m_rightGap-m_width, m_upperGap);
		}
		/// <summary>
		/// The new client size is stored first because SetSize and CalculateLocation read it; the
		/// tag list is closed.
		/// </summary>
		public override void OnSize(Size p_size) {
			m_winSize = p_size;
			SetSize();
			CalculateLocation();
			m_tagsListbox.IsVisible = false;
		}

		/// <summary>
		/// Converts the screen cursor to the main control's client coordinates and tests it against
		/// the content dialog's bounds, edges included; the frame margin does not count.
		/// </summary>
		public bool IsCursorOnMe() {
			Point pt = Cursor.Position;
			pt = Main.Controller.g_controller.MainControl.PointToClient(pt);

			if(pt.X<m_previewDlg.Location.X || m_previewDlg.Location.X+m_previewDlg.Width<pt.X )
				return false;

			if(pt.Y<m_previewDlg.Location.Y || m_previewDlg.Location.Y+m_previewDlg.Height<pt.Y)
				return false;
			return true;
		}

		/// <summary>
		/// Frame and content are minimised together so they show or hide as one.
		/// </summary>
		public void SetVisible(bool p_visible) {
			m_previewDlg.IsMinimized = !p_visible;
			m_frameDlg.IsMinimized = !p_visible;
		}
	}
}
