/*
 * Pins a directory-like entity to a screen rectangle set aside for the clipboard. Reposition maps
 * a point in that rectangle through the view-0 camera to a world position 300 units along the view
 * ray, and scales the entity from the rectangle size and the field of view. It always uses the
 * fine level of detail, a fixed color and full opacity, and it queues a recursive transformation
 * update so its children follow.
 */
using System;
using System.Drawing;
using PhysicsManagement;
using Microsoft.Xna.Framework;
using XnaUtils;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = System.Drawing.Rectangle;

namespace SphereBrowser
{
	class ClipboardEntity : DirEntity
	{
		public ClipboardEntity( Entity p_parent, string p_url, float p_size ) 
			: base( p_parent, p_url, 1, false )
		{
		}

		public override void LodChanged(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
		{
			StandardLODChange(p_lod,p_sceneManager);
		}

		internal override XnaSM.WWEffectParam GetPreferredEffectParam(double p_factor)
		{
			float opacity = 1.0f;
			Color meshDiffuse;
			if( m_isSelected )
				meshDiffuse = new Color(245,245,220);
			else
				meshDiffuse = new Color(245,245,220);
			XnaSM.NormalMapEffect effect = m_EntityManager.SceneManager.GetWWEffect( typeof(XnaSM.NormalMapEffect) ) as XnaSM.NormalMapEffect;
			XnaSM.NormalMapEffectParam mapParam = effect.GetEffectParam( meshDiffuse, opacity );
			return mapParam;
		}

		public override string ToolTipInfo
		{
			get {
				return String.Format("\nContains {0} Child(ren)",ChildrenCountTS);
			}
		}

		public void Reposition( Rectangle p_clipboardRect, Size p_clipboardSize )
		{
			m_clipboardRect = p_clipboardRect;
			m_clipboardSize = p_clipboardSize;
			Vector3 positionOrigin;
			Vector3 eyedirection;
			// The target pixel is 45% across the rectangle's width and at its vertical middle.
			XnaUtils.GeometryUtil.ViewToSpace( p_clipboardRect.X + (int)(p_clipboardRect.Width*0.45f), p_clipboardRect.Y+p_clipboardRect.Height/2, p_clipboardSize,Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera,out positionOrigin, out eyedirection );
			XnaUtils.Camera c = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
			// Worked: a 200x100 rectangle with a field of view of 0.8 gives 100*0.45*0.8/3.4 ≈
			// 10.6.
			float scale = (float)Math.Min( p_clipboardRect.Width, p_clipboardRect.Height ) *0.45f * c.GetFieldOfView()/3.4f;
			Vector3 dir = eyedirection - c.EyeLocation;
			dir.Normalize();
			Vector3 posTo = (c.EyeLocation + 300*dir);
			using( WriterLock )
			{
				// A rectangle with zero width or height gives a scale of zero, so the previous
				// transform is kept.
				if( scale > 0.0001f )
				{
					// The physics volume and the entity get the same matrix. Scale comes before
					// translation, so scaling does not move the position.
					PhysicsVolume.Tr = Tr = Matrix.CreateScale( scale ) * Matrix.CreateTranslation( posTo );
					UpdateMeshMatrix();
				}
			}
			UpdateSceneTransformation();
			EntityTask task = new RecursiveTransformationUpdateTask(this,true);
			m_EntityManager.TaskManagerPool.AddTask(task, true);
		}

		/// <summary>
		/// Reuses the rectangle and size saved by the last two-argument call; before that call they
		/// are empty defaults.
		/// </summary>
		public void Reposition()
		{
			Reposition( m_clipboardRect, m_clipboardSize );
		}

		public override LOD GetLODForAngle(float p_angle, float p_InvisCoarseLimit, float p_CoarseFineLimit)
		{
			return LOD.Fine;
		}

		private Rectangle m_clipboardRect;
		private Size m_clipboardSize;
	}
}
