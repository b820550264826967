/*
 * Lays list rows out beside a circle so that their inner ends follow its arc, then draws and
 * hit-tests only those rows. CalculateIndentations or RecalculateIndentations measures each item
 * text and works out per-row offsets from the circle for the visible page. It then moves and
 * resizes the control and stores an indent per item. CalculateRectangles turns those indents and
 * text lengths into one rectangle per item. Render, ContainsPoint and HandleMouse read only those
 * rectangles, so the layout has to be recomputed whenever the items, the circle or the scroll
 * position change; rebuilding and reading go through m_lock's WriterLock and ReaderLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace XnaUtils
{
	public class CamberedListbox : ListBox
	{
        /// <summary>
        /// Horizontal indent of each item within the text area, one entry per item in itemList
        /// order, filled by MyCalculateIndentations.
        /// </summary>
        List<int> m_indents;
        /// <summary>
        /// Measured pixel width of each item text plus 5, kept until CalculateIndentations runs
        /// with p_newTexts set; an empty list makes MyCalculateIndentations remeasure.
        /// </summary>
        List<int> m_textLengths;
        bool m_onLeftSide;
        /// <summary>
        /// Together with m_center, m_radius and m_gap, this keeps the last layout arguments so
        /// RecalculateIndentations can repeat the layout after scrolling.
        /// </summary>
        int m_maxDistanceFromCircleCenter;

        System.Drawing.Point m_center;
        int m_radius;

        int m_gap;
        /// <summary>
        /// Allocated and filled only in narrow mode: the width each item text is shortened to
        /// before drawing.
        /// </summary>
        List<int> m_narrowWidths = null;
        /// <summary>
        /// One rectangle per item, empty (zero width) for rows above the scroll position or below
        /// the text area, so indices match itemList.
        /// </summary>
        List<System.Drawing.Rectangle> m_rectangles = null;
        
        Element m_element = null;
        protected EditBox.LockClass m_lock = new EditBox.LockClass();

        public CamberedListbox( Dialog p_parent ) : base( p_parent )
        {
            m_indents = new List<int>();
            m_textLengths = new List<int>();
            m_rectangles = new List<System.Drawing.Rectangle>();
        }

        public bool LeftSide
        {
            get { return m_onLeftSide; }
            set { m_onLeftSide = value; }
        }

        /// <summary>
        /// X of the circle-facing edge of the first visible row: its right edge on the left side,
        /// its left edge on the right side, or 0 before any rectangles exist.
        /// </summary>
        public int ButtonX
        {
            get 
            { 
                if( m_rectangles == null || m_rectangles.Count < 1 )
                    return 0;
                int idx = scrollbarControl.TrackPosition;
                return m_onLeftSide ? m_rectangles[idx].X + m_rectangles[idx].Width : m_rectangles[idx].X; 
            }
        }
        
        /// <summary>
        /// Returns how far the arc lies inward from the circle's outermost point at height p_y, as
        /// radius minus the rounded half-chord; outside the circle's vertical span it returns the
        /// full radius. Example: center Y 100, radius 50, y 130 gives sqrt(2500 - 900) = 40 and an
        /// offset of 10; y 100 gives 0.
        /// </summary>
        private int CalcOffset( int p_centerY, int p_radius, int p_y )
        {
            if( p_y <  p_centerY - p_radius || p_centerY + p_radius < p_y )
                return p_radius;
            
            double y2 = (double)( p_centerY - p_y ) * (double)( p_centerY - p_y );
            double r2 = (double)p_radius * (double)p_radius;
            double d  = System.Math.Sqrt( r2 - y2 );
            int roundd = (int)( d + 0.5 );
            int offset = p_radius - roundd;
            return offset;
        }

        /// <summary>
        /// Appends, in item order, each text's measured width plus 5 pixels of padding.
        /// </summary>
        private void CalculateTextLengths( XNAExtras.BitmapFont p_font )
        {
            for( int k = 0; k < itemList.Count; k++ )
            {
                ListBoxItem item = (ListBoxItem)itemList[k];
                int iLength = p_font.MeasureString( item.ItemText );
                iLength = iLength + 5;
                m_textLengths.Add( iLength );
            }
        }

        /// <summary>
        /// Repeats the last layout with the stored circle, gap and limit and reuses the cached text
        /// lengths; indents come first because CalculateRectangles reads them.
        /// </summary>
        public void RecalculateIndentations()
        {
            MyCalculateIndentations( m_center, m_radius, m_gap, m_maxDistanceFromCircleCenter );
            CalculateRectangles();
        }

        /// <summary>
        /// Setting p_newTexts empties the cached lengths so every item text is measured again,
        /// which is needed after the texts change.
        /// </summary>
        public void CalculateIndentations( System.Drawing.Point p_center, int p_radius, int p_gap, int p_maxDistanceFromCircleCenter, bool p_newTexts )
        {
            if( p_newTexts )
                m_textLengths.Clear();
            MyCalculateIndentations( p_center, p_radius, p_gap, p_maxDistanceFromCircleCenter );
            CalculateRectangles();
        }

        private void MyCalculateIndentations( System.Drawing.Point p_center, int p_radius, int p_gap, int p_maxDistanceFromCircleCenter )
        {
            m_center = p_center;
            m_radius = p_radius;
            m_gap = p_gap;
            m_maxDistanceFromCircleCenter = p_maxDistanceFromCircleCenter;


            // The layout lists are rebuilt inside WriterLock, while Render and ContainsPoint read
            // them inside ReaderLock of the same m_lock.
            using( System.IDisposable lockit = m_lock.WriterLock )
            {
                int track = scrollbarControl.TrackPosition;
                m_indents.Clear();
                Element pElement = parentDialog.GetDefaultElement( ControlType.ListBox, 0 );
                XNAExtras.BitmapFont font = parentDialog.GetFont( pElement.FontIndex ).Font;
                int textH = font.LineHeight;

                // Runs only after the cache was emptied; a scroll position past the last full page
                // is reset to the top.
                if( m_textLengths.Count < 1 )
                {
                    CalculateTextLengths( font );
                    // if start position goes all the list, set it to begin
                    if( m_textLengths.Count - m_itemsPerPage < track )
                        track = 0;
                }

                int recY = textRect.Y;
                int offset = CalcOffset( p_center.Y, p_radius, recY );

                int maxIndent = 0;
                int maxOffset = 0;

                // Per-item offset from the arc; rows off the page get the full radius, the same
                // value CalcOffset gives outside the circle.
                List<int> realOffsets = new List<int>();
                
                for( int k = 0; k < itemList.Count; k++ )
                {
                    if( k < track || track + m_itemsPerPage <= k )
                    {
                        realOffsets.Add( p_radius );
                        continue;
                    }

                    // A visible row spans recY to recY + textH, and taking the smaller of the
                    // offsets at its top and bottom lets the text clear the arc along the whole
                    // row. Example: center Y 100, radius 50 and a row from 120 to 140 give offsets
                    // 4 and 20, so 4 is used.
                    int rowOffset = offset;
                    recY = recY + textH;
                    offset = CalcOffset( p_center.Y, p_radius, recY );
                    rowOffset = Math.Min( rowOffset, offset );
                    realOffsets.Add( rowOffset );

                    // maxIndent tracks how far the widest text reaches past its row's offset, and
                    // maxOffset tracks the largest offset among visible rows; together they
                    // size the control.
                    int indent = m_textLengths[k] - rowOffset;
                    if( maxIndent < indent )
                        maxIndent = indent;
                    if( maxOffset < rowOffset )
                        maxOffset = rowOffset;

                }

                // Margin on each side of the text area within the bounding box.
                int margin = ( boundingBox.Width - textRect.Width ) / 2;
                int rectLength = maxIndent + margin;
                // This is negative when the texts plus margin and gap don't fit between the circle
                // and p_maxDistanceFromCircleCenter. Narrow mode then clamps the length to that
                // space, drops the gap and records per-item widths for shortening.
                int consideringFreeSpace = p_maxDistanceFromCircleCenter - p_radius - rectLength - p_gap;
                BNarrowWidth = consideringFreeSpace < 0;
                if( BNarrowWidth )
                {
                    rectLength = p_maxDistanceFromCircleCenter - p_radius;
                    m_narrowWidths = new List<int>();
                    p_gap = 0;
                }

                // On the left, the control ends at the circle's leftmost x minus the gap, plus the
                // maxOffset the width adds. On the right, it starts maxOffset and one
                // margin inside the circle's rightmost x, so rows can move into the arc's recess.
                if( m_onLeftSide )
                    SetLocation( p_center.X - p_radius - rectLength - p_gap, boundingBox.Y );
                else
                    SetLocation( p_center.X + p_radius - maxOffset - margin + p_gap, boundingBox.Y );
                
                // The width covers the text reach plus the deepest offset, so every indented row
                // stays inside the box.
                SetSize( rectLength + maxOffset, this.Height );

                // Writes back the saved position, which the reset above may have set to 0.
                scrollbarControl.TrackPosition = track;
                for( int k = 0; k < itemList.Count; k++ )
                {
                    ListBoxItem item = (ListBoxItem)itemList[k];
                    // Room for this row is the length beyond the circle minus one margin, plus the
                    // row's own offset, so rows where the arc recedes further get more space;
                    // off-page rows get the full radius.
                    int len =  rectLength - margin + realOffsets[k];
                    string normalized = parentDialog.TextNormalize( item.ItemText, len, font );
                    
                    // The left side puts the shortened text's right end against the arc (len minus
                    // its width). The right side indents by how much smaller this row's offset is
                    // than the largest: maxOffset 20 with offset 4 gives 16, and offset 20
                    // gives 0.
                    int indent = m_onLeftSide ? len - font.MeasureString(normalized) : maxOffset - realOffsets[k];
                    m_indents.Add( indent );
                    if( BNarrowWidth )
                        m_narrowWidths.Add( len );
                }
            }
        }


		/// <summary>
		/// Offsets depend on which rows are visible, so every scroll redoes the layout.
		/// </summary>
		public override void PageUpDown( bool p_down )
		{
            base.PageUpDown( p_down );
            RecalculateIndentations();
		}

        public override void LineUpDown( bool p_down )
        {
            base.LineUpDown( p_down );
            RecalculateIndentations();
        }

        public override void Render( Microsoft.Xna.Framework.Graphics.GraphicsDevice device, float elapsedTime)
    	{
            if( !IsVisible )
                return;

            Element pElement = elementList[0] as Element;
		    
		    pElement.TextureColor.Blend( XnaUtils.ControlState.Normal , elapsedTime );
		    pElement.FontColor.Blend( XnaUtils.ControlState.Normal , elapsedTime );

		    Element pElementSelected = elementList[1] as Element;
		    pElementSelected.TextureColor.Blend( XnaUtils.ControlState.Normal , elapsedTime );
		    pElementSelected.FontColor.Blend( XnaUtils.ControlState.Normal , elapsedTime );

		    // Disabled rows are drawn with clones whose font colour is blended toward the Disabled
		    // state.
		    Element eleDisabled = pElement.Clone();
            eleDisabled.FontColor.Blend( XnaUtils.ControlState.Disabled , elapsedTime );

		    Element eleDisabledSelected = pElementSelected.Clone();
            eleDisabledSelected.FontColor.Blend( XnaUtils.ControlState.Disabled , elapsedTime );

			if( !m_transparent  )
                parentDialog.DrawSprite( pElement, boundingBox );
		    
            using( System.IDisposable lockit = m_lock.ReaderLock )
            {
                if( itemList.Count > 0 )
                {
                    if( !isScrollBarInit ) // add one time here and not in member function Add, where this should be
                    {
                        if( textHeight > 0 )
                            scrollbarControl.PageSize = textRect.Height / textHeight;
                        else
                            scrollbarControl.PageSize = textRect.Height;
                        isScrollBarInit = true;
                    }

                    // Starts at the scroll position; rows with no rectangle or an empty one are
                    // hidden and skipped, which also skips every row below the text area.
                    int curY = scrollbarControl.TrackPosition;
                    while( curY < itemList.Count )
                    {
                        if( m_rectangles.Count <= curY || m_rectangles[curY].Width < 1 )
                        {
                            curY++;
                            continue;
                        }

                        ListBoxItem item = (ListBoxItem)itemList[curY];
                        // Check whether this item is selected
                        bool sel = false;
                        if( selectedIndex == curY && style == ListBoxStyle.SingleSelection )
                            sel = true;
                        else
                            if( style == ListBoxStyle.Multiselection )
                            {
                                // While dragging in a multiselection, rows between the drag start
                                // (excluded) and the current index (included) take the start row's
                                // selected state, which previews the drag's result.
                                if( isDragging && ( ( curY >= selectedIndex && curY < selectedStarted ) || ( curY <= selectedIndex && curY > selectedStarted ) ) )
                                {
                                    ListBoxItem startSelectItem = (ListBoxItem)itemList[selectedStarted];
                                    sel = startSelectItem.IsItemSelected;
                                }
                                else
                                    sel = item.IsItemSelected;
                            }
                        bool isSelection = sel;
                        
                        Microsoft.Xna.Framework.Color backColor = m_highlightColor;
                        // A pushed row is always highlighted, with m_combineColor if it is also
                        // selected and m_selectColor otherwise; selected rows that are not pushed
                        // use m_highlightColor.
                        if( this[curY].IsPushed )
                        {
                            isSelection = true;
                            backColor = sel ? m_combineColor : m_selectColor;
                        }

                        // In narrow mode, unhighlighted rows get their text shortened to the
                        // stored width in the row's copy (ListBoxItem is a struct), not in the list.
                        if( BNarrowWidth && !isSelection )
                        {
                            string normalized = parentDialog.TextNormalize( item.ItemText, m_narrowWidths[curY], this.parentDialog.GetFont( pElement.FontIndex ).Font );
                            item.ItemText = normalized;
                        }

                        DrawTextStyle curDrawType = m_drawTextStyle;
                        // Marked items are drawn with the Shadow style instead of the list's own
                        // style.
                        if( item.IsMarked )
                            curDrawType = DrawTextStyle.Shadow;

                        System.Drawing.Rectangle rc = m_rectangles[curY];
                        // Only the text rectangle is raised by two pixels; the highlight uses the
                        // unshifted rectangle.
                        rc.Y = rc.Y - 1;
                        rc.Y = rc.Y - 1;
                        // The main sprite batch is ended and the solid highlight is drawn in a
                        // separate ExtraSprite batch, then the main batch restarts, so the
                        // highlight is submitted before the row's text.
                        if( isSelection )
                        {
                            DialogResourceManager.GetGlobalInstance().Sprite.End();
                            DialogResourceManager.GetGlobalInstance().ExtraSprite.Begin( Microsoft.Xna.Framework.Graphics.SpriteSortMode.FrontToBack, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend);       
                            this.parentDialog.DrawSolidRectangle( m_rectangles[curY], backColor, true, DialogResourceManager.GetGlobalInstance().ExtraSprite );
                            DialogResourceManager.GetGlobalInstance().ExtraSprite.End();
                            DialogResourceManager.GetGlobalInstance().Sprite.Begin( Microsoft.Xna.Framework.Graphics.SpriteSortMode.FrontToBack, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend );

                            if( item.IsDisabled )
                                this.parentDialog.DrawString( item.ItemText, eleDisabledSelected, rc, curDrawType );
                            else
                                this.parentDialog.DrawString( item.ItemText, pElementSelected, rc, curDrawType );
                        }
                        else
                        {
                            if( item.IsDisabled )
                                this.parentDialog.DrawString( item.ItemText, eleDisabled, rc, curDrawType );
                            else
                                this.parentDialog.DrawString( item.ItemText, pElement, rc, curDrawType );
                        }

                        curY++;
                    }
                }
            }

            scrollbarControl.Render( device, elapsedTime );
		}


        /// <summary>
        /// Turns indents and text lengths into per-item rectangles, stacked one line height apart
        /// from the top of textRect, starting at the scroll position.
        /// </summary>
        private void CalculateRectangles()
        {
            // The font line height is taken once, from the first element, the first time elements
            // exist.
            if( m_element == null && elementList.Count > 0 )
            {
                m_element = elementList[0] as Element;
		        this.textHeight = this.parentDialog.GetFont( m_element.FontIndex ).Font.LineHeight;
            }

            using( System.IDisposable lockit = m_lock.WriterLock )
            {
                m_rectangles.Clear();
                if( itemList.Count > 0 )
                {
                    System.Drawing.Rectangle recL = textRect;
                    recL.Height = textHeight;
                    recL.Width = textRect.Width;
                    for( int curY = 0; curY < itemList.Count; curY++ )
                    {
                        // Rows above the scroll position get an empty rectangle; once a row would
                        // pass textRect's bottom, recL stops moving, so every later row is empty
                        // too.
                        if( curY < scrollbarControl.TrackPosition || recL.Bottom > textRect.Bottom )
                        {
                            m_rectangles.Add( new System.Drawing.Rectangle() );
                            continue;
                        }

                        // The width is the measured full text length plus padding, not the width
                        // of the shortened text.
                        System.Drawing.Rectangle rc = recL;
                        rc.X = rc.X + m_indents[curY];
                        rc.Width = m_textLengths[curY];
                        m_rectangles.Add( rc );
                        recL.Offset( 0, textHeight );
                    }
                }
            }
        }

        protected override System.IDisposable ItemsLock { get { return m_lock.WriterLock; } }

        /// <summary>
        /// Hit-tests only the drawn row rectangles, not the whole box, so the empty area beside the
        /// curved rows doesn't count.
        /// </summary>
        public override bool ContainsPoint( System.Drawing.Point pt )
        {
            bool res = false;
            using( System.IDisposable lockit = m_lock.ReaderLock )
            {
                for( int i = scrollbarControl.TrackPosition; i < itemList.Count; i++ )
                {
                    if( !(m_rectangles.Count > i ) )
                        break;
                    if (m_rectangles[i].Contains(pt))
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Mouse messages outside every drawn row return false without reaching the base list box.
        /// </summary>
        public override bool HandleMouse( NativeMethods.WindowMessage msg, System.Drawing.Point pt, IntPtr wParam, IntPtr lParam )
        {
            if( ContainsPoint( pt ) )
                return base.HandleMouse( msg, pt, wParam, lParam );
            else
                return false;
        }
	}
} // ns 
