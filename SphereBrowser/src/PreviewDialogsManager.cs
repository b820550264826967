/*
 * Switches the preview between the small PreviewDialog and the large PreviewLarge, animating the
 * large one's size and forwarding preview calls to whichever is current in m_visiblePreviewDlg.
 * ChangeDialog starts or reverses a 20 ms timer that steps the size by 6 pixels between 218 and
 * 384; growing shows the large dialog at once, while shrinking swaps back to the small dialog only
 * when the timer reaches the minimum. SetIcon picks the direction from the selection state and
 * whether the entity fits the large dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using  PhysicsManagement;
using Microsoft.Xna.Framework.GamerServices;
using XnaUtils;
using Main;

namespace SphereBrowser {
	class PreviewDialogsManager : IPreviewDlg {
		PreviewDialog m_previewDialog=null;
		IPreviewDlg m_visiblePreviewDlg;
		PreviewLarge m_previewLargeDialog=null;
		System.Timers.Timer m_timer;
		/// <summary>
		/// Copied from the small dialog at construction; DialogSize and DialogGaps report these
		/// whichever dialog is shown.
		/// </summary>
		Size m_dlgSize=new Size();
		Size m_dlgGaps=new Size();
		bool m_currentLarge;
		bool m_toLarge;
		bool m_forceSmall = false;
		/// <summary>
		/// Current size of the large dialog; a value strictly between m_minSize and m_maxSize means
		/// an animation is running.
		/// </summary>
		int m_currentSize;
		int m_minSize = 218;
		int m_maxSize = 384;

		public PreviewDialogsManager(XnaRM.RenderingView p_renderingView) {
			m_previewDialog = new PreviewDialog(p_renderingView);
			m_previewLargeDialog = new PreviewLarge(p_renderingView, this);
			m_timer = new System.Timers.Timer(20);
			m_timer.SynchronizingObject = Main.Controller.g_controller.MainControl; // ticks on the window's thread, as ChangeDialog runs
			m_timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerElapsed);
			// Starting as large keeps the ChangeDialog(false) call below from returning early:
			// with the large dialog hidden it shows the small one and sets m_visiblePreviewDlg.
			m_currentLarge = true;
			m_currentSize = m_minSize;
			m_previewLargeDialog.SetVisible(false);
			ChangeDialog(false);
			m_dlgSize = m_previewDialog.DialogSize;
			m_dlgGaps = m_previewDialog.DialogGaps;
		}

		private void TimerElapsed(Object sender, System.Timers.ElapsedEventArgs e) {
			// Growing from 224, the 27th tick reaches 386 and is clamped to 384; shrinking from
			// 378, the 27th tick reaches 216, clamps to 218 and makes the small dialog current.
			m_currentSize = m_toLarge ? m_currentSize+6 : m_currentSize-6;
			m_previewLargeDialog.ChangeSize(m_currentSize);
			if(m_minSize>=m_currentSize) {
				m_timer.Stop();
				m_currentSize = m_minSize;
				m_previewDialog.SetVisible(true);
				m_previewLargeDialog.SetVisible(false);
				m_visiblePreviewDlg = m_previewDialog;
			}
			else if(m_maxSize<=m_currentSize) {
				m_timer.Stop();
				m_currentSize = m_maxSize;
			}
		}
		public void ConstrainToSmall(bool p_set) {
			// While forced small, every later request to grow is turned into a shrink.
			m_forceSmall = p_set;
			ChangeDialog(false);
		}
		/// <summary>
		/// If the size sits at an end, a new run starts one step in (224 or 378) and the timer
		/// starts; mid-run, only m_toLarge flips and the running timer carries on from the current
		/// size. Shrinking while the large dialog is hidden just shows the small one.
		/// </summary>
		public void ChangeDialog(bool p_toLarge) {
			bool changeToLarge = m_forceSmall ? false : p_toLarge;
			bool runningBoxInProgress = false;
			if(changeToLarge==m_currentLarge)
				return;
			if(m_currentSize != m_minSize && m_currentSize != m_maxSize)
				runningBoxInProgress = true;
			m_currentLarge = changeToLarge;
			if(changeToLarge) {
				if(false == runningBoxInProgress) {
					m_currentSize = m_minSize+6;
					m_previewDialog.SetVisible(!changeToLarge);
					m_previewLargeDialog.SetVisible(changeToLarge);
					m_visiblePreviewDlg = changeToLarge ? m_previewLargeDialog : (IPreviewDlg)m_previewDialog;
				}
				m_previewLargeDialog.ChangeSize(m_currentSize);
			}
			else {
				if(!m_previewLargeDialog.IsVisible()) {
					m_previewDialog.SetVisible(true);
					m_visiblePreviewDlg = m_previewDialog;
					return;
				}
				if(false == runningBoxInProgress)
					m_currentSize = m_maxSize-6;
				m_previewLargeDialog.ChangeSize(m_currentSize);
			}
			m_toLarge = changeToLarge;
			if(false == runningBoxInProgress)
				m_timer.Start();
		}
		public override void EscPressed() {
			m_visiblePreviewDlg.EscPressed();
		}

		/// <summary>
		/// With a selected file entity the preview goes small and shows that selection instead of
		/// the passed entity. Otherwise it goes large unless the entity is both visible and too
		/// tall for the large dialog's height minus 15.
		/// </summary>
		public override void SetIcon(FileEntity p_fileEntity) {	
			FileEntity entity = p_fileEntity;
			if(null==entity) {
				ChangeDialog(false);
			} else {
				FileEntity selFileEntity = entity.EntityManager.GetLastSelectedFileEntity();
				if(null!=selFileEntity) {    // only the selected one has the right to choose the size of the preview dialog...
					ChangeDialog(false);    // ... this is a tricky thing, because this procedure can be coming from the hide itself as consecuence
					entity = selFileEntity; // also the selfFileEntity.IsReferenceEntity should be true when called from hide
				} else {						// ... and that is because of the below if (passing to preview) which needs to know about reference entity)
					int availHeight = m_previewLargeDialog.DialogSize.Height-15; 
					bool isVisible;
					bool tooLarge = SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge(entity, availHeight, out isVisible);
					if(tooLarge && false==isVisible)
						tooLarge = false;
					ChangeDialog(!tooLarge);
				}
			}
			// During a shrink the large dialog is still current, so it receives the icon until the
			// animation ends.
			m_visiblePreviewDlg.SetIcon(entity);
		}
		
		public override void WriteDirEntityInfo(DirEntity p_dirEntity) {
			m_visiblePreviewDlg.WriteDirEntityInfo(p_dirEntity);
		}
		/// <summary>
		/// Both dialogs are resized so the hidden one is already placed when it is shown.
		/// </summary>
		public override void OnSize(Size p_size) {
			if(null!=m_previewDialog) m_previewDialog.OnSize(p_size);
			if(null!=m_previewLargeDialog) m_previewLargeDialog.OnSize(p_size);
		}
		public override Size DialogSize {
			get {
				return m_dlgSize;
			}
		}
		public override Size DialogGaps {
			get {
				return m_dlgGaps;
			}
		}
	}
}
