/*
 * Sphere node for a user's Delicious bookmarks. The first time a level-of-detail change makes it
 * displayed, it queues a non-forced DeliciousLoadTask, and that task later fills Links and Tags
 * through the locked setters. Its color blends between a selected and an unselected tint by a
 * factor. Its Name is built from the part of the base name after the first underscore.
 */
using System;
using Microsoft.Xna.Framework;
using XnaUtils;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SphereBrowser
{
	class DeliciousEntity : DirEntity
	{
		public DeliciousEntity( Entity p_parent, string p_url ) 
			: base( p_parent, p_url, 1, true )
		{
		}
		public override void LodChanged(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
		{
			bool bDisplayedBefore = m_bWasDisplayed;
			StandardLODChange(p_lod,p_sceneManager);
			// Only the change from not displayed to displayed starts a load, so later LOD changes
			// do not queue it again.
			if( !bDisplayedBefore && m_bWasDisplayed )
			{
				m_EntityManager.TaskManagerPool.AddTask(new DeliciousLoadTask( this, false ));
			}
		}

		internal List<DeliciousLink> Links 
		{
			get
			{
				// The lock covers only reading the reference; the caller gets the same list object
				// the entity holds.
				using( ReaderLock )
				{
					return m_links;
				}
			}
			set 
			{
				using( WriterLock )
				{
					m_links = value;
				}
			}
		}

		internal List<string> Tags 
		{
			get
			{
				using( ReaderLock )
				{
					return m_tags;
				}
			}
			set 
			{
				using( WriterLock )
				{
					m_tags = value;
				}
			}
		}

		private Color GetDiffuseColor( bool p_isSelected )
		{
			Color diffuse;
			if ( p_isSelected )
				diffuse = new Color(255,255,255);
			else
				diffuse = new Color(255,198,12);
			return diffuse;
		}

		internal override XnaSM.WWEffectParam GetPreferredEffectParam(double p_factor)
		{
			Color meshDiffuse = GetCurrentDiffuseColor( GetDiffuseColor(true), GetDiffuseColor(false), m_isSelected, p_factor);
			XnaSM.NormalMapEffect effect = m_EntityManager.SceneManager.GetWWEffect( typeof(XnaSM.NormalMapEffect) ) as XnaSM.NormalMapEffect;
			XnaSM.NormalMapEffectParam mapParam = effect.GetEffectParam( meshDiffuse, m_opacity );
			return mapParam;
		}

		public override string ToolTipInfo
		{
			get {
				return String.Format("\nContains {0} Child(ren)",ChildrenCountTS);
			}
		}
		public override string Name
		{
			get 
			{
				string username = base.Name;
				// Worked: "delicious_abc" gives "abc", "delicious_" gives the empty-user message,
				// and a name with no underscore is returned unchanged.
				int underscore = username.IndexOf('_');
				if( underscore < 0 )
					return username;

				username = username.Substring(underscore+1);
				if( string.IsNullOrEmpty(username.Trim()) )
					return "No del.icio.us user defined.";
				else
					return "del.icio.us links of " + username;
			}
		}


		private List<DeliciousLink> m_links = null;
		private List<string> m_tags = null;
	}
}
