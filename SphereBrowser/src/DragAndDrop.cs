/*
 * Runs drag and drop on the main control in one of two directions, chosen at mouse-down: from the
 * sphere onto the clipboard entity, or from the clipboard sphere onto a directory entity.
 * Mouse-down records the entity, and a later mouse move starts a blocking DoDragDrop with it. The
 * control's DragOver and DragDrop events then decide the effect and act on the drop. A drop onto
 * the clipboard goes through BrowserClipboard's cut or copy, and a drop onto a directory goes
 * through its paste, so both directions pass through the system clipboard. m_dad_entity holds the
 * dragged entity between these calls and is cleared on mouse-up, drop and drag-leave.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using System.Drawing;
using XnaUtils;
using Main;

namespace SphereBrowser
{
    internal class DragAndDrop
    {
        /// <summary>
        /// Client coordinates of the mouse-down, used for the drag threshold.
        /// </summary>
        private int m_dad_entity_x, m_dad_entity_y;
        private bool m_cut;
        /// <summary>
        /// True while dragging onto the clipboard, false while dragging out of the clipboard
        /// sphere.
        /// </summary>
        private bool m_toClipboard;
        /// <summary>
        /// Set by OnDragOver when the right button was held over the clipboard entity, so the drop
        /// shows a context menu instead of cutting or copying.
        /// </summary>
        private bool m_rightButtonStarted;
        private bool m_dragging;
        private Control m_mainControl;
        SphereBrowser m_sphereBrowser = null;
        Entity m_dad_entity = null;
        ClipboardEntity m_clipboardEntity = null;

        internal DragAndDrop(SphereBrowser p_sphereBrowser, ClipboardEntity p_clipboardEntity)
        {
            m_sphereBrowser = p_sphereBrowser;
            m_mainControl = Controller.g_controller.MainControl;
            m_clipboardEntity = p_clipboardEntity;
            m_mainControl.QueryContinueDrag += new QueryContinueDragEventHandler(this.QueryContinueDrag);
            m_mainControl.GiveFeedback += new GiveFeedbackEventHandler(this.GiveFeedback);
            // A failure to enable dropping only beeps; the drag handlers are hooked up anyway.
            try
            {
                this.SetAllowDrop(m_mainControl, true);
            }
            catch
            {
                System.Media.SystemSounds.Beep.Play();
            }
            m_mainControl.DragOver += new DragEventHandler(this.OnDragOver);
            m_mainControl.DragDrop += new DragEventHandler(this.OnDragDrop);
            m_mainControl.DragEnter += new DragEventHandler(this.OnDragEnter);
            m_mainControl.DragLeave += new EventHandler(this.OnDragLeave);
        }

        private delegate void SetAllowDropHandler(Control control, bool value);
/// <summary>
/// Marshals the AllowDrop change onto the control's own thread through Invoke, calling itself
/// there.
/// </summary>
private void SetAllowDrop(Control control, bool value) 
{ 
    if (control.InvokeRequired)
    { 
        control.Invoke(new SetAllowDropHandler(SetAllowDrop), new object[] { control, value }); 
    } 
    else 
    { 
        control.AllowDrop = value; 
    } 
}

        /// <summary>
        /// Picks the entity under the point. Entities without a parent are never dragged, and an
        /// entity whose parent is the clipboard entity starts a drag out of the clipboard rather
        /// than onto it.
        /// </summary>
        public void OnMouseDown(int p_x, int p_y)
        {
            m_toClipboard = true;
            m_dad_entity = m_sphereBrowser.GetPickedEntity(p_x, p_y);
            m_dad_entity_x = p_x;
            m_dad_entity_y = p_y;
            if (m_dad_entity != null && m_dad_entity.Parent == null)
                m_dad_entity = null;
            if (m_dad_entity != null )
            {
                m_toClipboard = !(m_dad_entity.Parent == m_sphereBrowser.ClipboardEntity);
            }
        }

        /// <summary>
        /// Starts a drag out of the clipboard for a given entity; p_cut decides whether the drag
        /// will offer only Move or only Copy.
        /// </summary>
        internal void OnMouseDown(Entity p_entity, bool p_cut )
        {
            m_toClipboard = false;
            m_dad_entity = p_entity;
            m_cut = p_cut;
        }

        /// <summary>
        /// Returns true when an entity was waiting to be dragged, and drops it. A drag out of the
        /// clipboard also clears the browser's DragFromClipboard flag.
        /// </summary>
        public bool OnMouseUp(bool p_cut)
        {
            if (m_toClipboard)
            {
                if (m_dad_entity != null)
                {
                    m_cut = p_cut;
                    m_dad_entity = null;
                    return true;
                }
            }
            else
            {
                m_sphereBrowser.DragFromClipboard = false;

                if (m_dad_entity != null)
                {
                    m_dad_entity = null;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever an entity is waiting, even before the threshold below is reached,
        /// and false when none is.
        /// </summary>
        public bool OnMouseMove(int p_x, int p_y)
        {
            if (m_dad_entity == null)
                return false;
            if (m_dragging)     // Mono's drag loop hands on a mouse move before the drop
                return true;

            m_sphereBrowser.ConstrainPreviewToSmall(true);

            DragDropEffects dde;
            if (m_toClipboard)
            {
                // The drag starts only once the mouse has moved more than 5 pixels in summed x and
                // y distance. From (100,100), a move to (103,103) gives 6 and starts it, while
                // (102,103) gives 5 and does not.
                if (5 < Math.Abs(m_dad_entity_x - p_x) + Math.Abs(m_dad_entity_y - p_y))
                {
                    // The dragged entity joins the selection, so the drop handles it together with
                    // the other selected entities.
                    if (!m_dad_entity.IsSelected)
                        m_sphereBrowser.MyEntityManager.SelectAppendEntity(m_dad_entity);
                    m_dragging = true;
                    dde = m_mainControl.DoDragDrop(m_dad_entity, DragDropEffects.Copy | DragDropEffects.Move);
                    m_dragging = false;
                }
            }
            else
            {
                m_dragging = true;
                // DoDragDrop blocks until the drop ends; m_dragging is set around it so that mouse
                // moves arriving meanwhile return early.
                dde = m_mainControl.DoDragDrop(m_dad_entity, m_cut?DragDropEffects.Move:DragDropEffects.Copy);
                m_dragging = false;
                m_sphereBrowser.DragFromClipboard = false;
            }

            return true;
        }
        public void GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
        }

        /// <summary>
        /// Sets the effect shown while dragging; an effect left at None refuses the drop.
        /// </summary>
        public void OnDragOver(object sender, DragEventArgs e)
        {
            if (m_toClipboard)
            {
                e.Effect = DragDropEffects.None;
                m_rightButtonStarted = false;
                if (m_clipboardEntity != null)
                {
                    // Over the clipboard entity, the effect depends on the keys held now. Shift
                    // gives Move, else Control gives Copy, else the right button gives Copy and
                    // marks the drop for a context menu. With none of these held, the effect stays
                    // None.
                    Point cursorPos = Cursor.Position;
                    cursorPos = Controller.g_controller.MainControl.PointToClient(cursorPos);
                    if (m_clipboardEntity == m_sphereBrowser.GetPickedEntity(cursorPos.X, cursorPos.Y))
                    {
                        if (NativeMethods.IsKeyDown(Keys.ShiftKey) && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
                            e.Effect = DragDropEffects.Move;
                        else
                            if (NativeMethods.IsKeyDown(Keys.ControlKey) && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
                            e.Effect = DragDropEffects.Copy;
                        else
                            if (NativeMethods.GetAsyncKeyState((int)System.Windows.Forms.Keys.RButton) != 0 && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
                            {
                                e.Effect = DragDropEffects.Copy;
                                m_rightButtonStarted = true;
                            }
                    }
                }
            }
            else
            {
                e.Effect = DragDropEffects.None;
                // e.X and e.Y are screen coordinates, so they are converted before testing the
                // client area. Only a directory entity with a parent accepts the drop.
                Point cursorPos = new Point(e.X, e.Y);
                if (!m_mainControl.ClientRectangle.Contains(m_mainControl.PointToClient(cursorPos)))
                    return;

                DirEntity dirEntity = PickedDirEntity(e.X, e.Y);
                if (dirEntity != null && dirEntity.Parent != null)
                    e.Effect = m_cut?DragDropEffects.Move:DragDropEffects.Copy;
            }
        }

        private DirEntity PickedDirEntity(int p_x, int p_y)
        {
            Point p = new Point(p_x, p_y);
            p = m_mainControl.PointToClient(p);
            Entity entity = m_sphereBrowser.GetPickedEntity(p.X, p.Y);
            DirEntity dirEntity = entity as DirEntity;
            return dirEntity;
        }

        /// <summary>
        /// For a drop onto the clipboard, the effect chosen in OnDragOver decides the action. For a
        /// drop onto a directory, the cut or copy recorded on the system clipboard decides instead,
        /// since PasteFunc reads it from there.
        /// </summary>
        public void OnDragDrop(object sender, DragEventArgs e)
        {
            if (m_toClipboard)
            {
                if (m_rightButtonStarted)
                {
                    m_rightButtonStarted = false;
                    Point p = new Point(e.X, e.Y);
                    p = m_mainControl.PointToClient(p);
                    Controller.g_controller.CreateSpecialContextMenu(p.X, p.Y, (int)ContextMenuType.CMT_DROPONTOCLIPBOARD);
                }
                else
                {
                    bool cut = e.Effect == DragDropEffects.Move;
                    if (e.Effect == DragDropEffects.Copy || cut)
                    {
                        if (m_clipboardEntity != null)
                        {
                            BrowserClipboard bClipboard = new BrowserClipboard(m_sphereBrowser.MyEntityManager, m_sphereBrowser.ClipboardEntity);
                            List<string> pathList = new List<string>();
                            List<Entity> entities = m_sphereBrowser.MyEntityManager.GetSelectedEntities();
                            // With nothing selected, the dragged entity alone is cut or copied.
                            if (entities.Count < 1)
                            {
                                pathList.Add(m_dad_entity.URL);
                                entities.Add(m_dad_entity);
                            }
                            else
                                foreach (Entity entity in entities)
                                {
                                    pathList.Add(entity.URL);
                                }
                            bClipboard.SelectedEntities = entities;
                            if (entities.Count > 0)
                            {
                                if (cut)
                                    bClipboard.CutFunc();
                                else
                                    bClipboard.CopyFunc();
                            }
                        }
                    }

                    // The selection is cleared after any drop onto the clipboard that did not open
                    // the context menu, whatever its effect.
                    m_sphereBrowser.MyEntityManager.DeselectEntities();
                }
                m_dad_entity = null;
                m_sphereBrowser.ConstrainPreviewToSmall(false);
            }
            else
            {
                DirEntity dirEntity = PickedDirEntity(e.X, e.Y);
                if (dirEntity != null)
                {
                    BrowserClipboard bClipboard = new BrowserClipboard(m_sphereBrowser.MyEntityManager, m_sphereBrowser.ClipboardEntity);
                    bClipboard.SelectedDirEntity = dirEntity;
                    bClipboard.PasteFunc();

                    // After a moving drop out of the clipboard sphere, the clipboard entity's
                    // children are removed.
                    if (e.Effect == DragDropEffects.Move)
                    {
                        if (m_clipboardEntity != null)
                            m_clipboardEntity.DeleteChildrenTS(false);
                    }
                }

                m_dad_entity = null;
                m_sphereBrowser.ConstrainPreviewToSmall(false);
            }
        }

        public void QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
        }

        public void OnDragEnter(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Leaving the control abandons the pending drag and lifts the preview size limit set when
        /// the drag began.
        /// </summary>
        public void OnDragLeave(object sender, EventArgs e)
        {
            m_dad_entity = null;
            m_sphereBrowser.ConstrainPreviewToSmall(false);
        }
    }
}
