/*
 * Entity for a directory whose path may carry leading '$' markers. On a level-of-detail change it
 * queues one DirParseTask to build its children; ParsingBegan and ParsingFinished record the
 * progress. Children read the layout strategy set on their parent. A child's color alternates with
 * the layout row of its sorting rank, and its tint depends on the name of the ancestor directly
 * under MyComputerEntity. It also finds children too large for the client area and sets the view-0
 * camera's field of view from its depth and its volume's hyperbolic power.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using XnaUtils;
using PhysicsManagement;

namespace SphereBrowser
{
	class DirEntity : Entity
	{

		public DirEntity( Entity p_parent, string p_url, int p_depth, bool p_bSelectable ) : base( p_parent, p_url, p_bSelectable )
		{
			m_depth = p_depth;
			// Every change to this entity's world matrix is reported to the browser widget's halo
			// handler.
			this.EvWorldMxChanged += new EventHandler( SphereBrowser.g_sphereBrowserWidget.AdoptHaloMeshTransform );
			// Leading '$' characters are trimmed before the path reaches the file system, so paths
			// prefixed with "$$$" by ClipboardAddTask still resolve.
			m_directoryInfo = new DirectoryInfo( m_url.TrimStart( g_dollar ) );
		}

		public void CreatePhysicsVolumeAndSetTransform( float p_radius, ITransformationLink p_nextlink )
		{
			// The sphere volume starts from the current Tr, and its untransformed result then
			// becomes the entity's transform, so the two agree.
			m_PhysicsVolume = new SphereVolume( this, p_nextlink, Tr, p_radius );
			m_tr = m_PhysicsVolume.getTr( TransformationRequestType.NoTransformation );
		}

		public override bool IsFile
		{
			get { return false; }
		}

		public bool ParsingBegan
		{
			get { return m_bParsingBegan; }
			set { m_bParsingBegan = value; }
		}

		public bool ParsingFinished
		{
			get { return m_bParsingFinished; }
			set { m_bParsingFinished = value; }
		}

		public override DateTime LastWriteTime
		{
			get { return m_directoryInfo.LastWriteTime; }
		}

		public int Depth
		{
			get { return m_depth; }
		}

		internal ILayoutStrategy LayoutStrategy
		{
			get { return m_layoutStrategy; }
			set { m_layoutStrategy = value; }
		}

		internal ISortingStrategy SortingStrategy
		{
			get { return m_sortingStrategy; }
			set { m_sortingStrategy = value; }
		}

		public override string ToolTipInfo
		{
			get 
			{
				// Built once on first access and cached afterwards. It counts only the files
				// directly in the directory, and later changes on disk are not reflected.
				if( m_toolTip == null )
				{
					DirectoryInfo dirInfo = new DirectoryInfo(CleanURL);
					m_toolTip = "\nContains ";
					m_toolTip += dirInfo.GetFiles().Length.ToString();
					m_toolTip += " file(s)";
				}
				return m_toolTip;
			}
		}

		public override void LodChanged(LOD p_lod, XnaSM.ISceneManager p_sceneManager)
		{
			StandardLODChange(p_lod,p_sceneManager);
			// The flag is set right after queueing, so only the first LOD change starts parsing.
			if( !ParsingBegan )
			{
				m_EntityManager.TaskManagerPool.AddTask( new DirParseTask( this, m_EntityManager.MainEntity, true, m_EntityManager.CameraForceFieldData ) );
				ParsingBegan = true;
			}
		}

		public override void GenerateLOD(LOD p_lod, EntityFactory p_factory)
		{
			if( LODHelper.IsVisible( p_lod ) )
			{
				// Each visible LOD is expected to be built once; an existing mesh for it means it
				// was generated twice.
				System.Diagnostics.Debug.Assert(GetEffectMesh(p_lod) == null );
				p_factory.AddDirMeshTS(this, p_lod );
			}
		}

		internal override bool IsSelected
		{
			get { return m_isSelected; }
			set 
			{
				// Returning early on an unchanged value avoids rebuilding the effect parameters.
				if( value == m_isSelected )
					return;
				m_isSelected = value;
				UpdateEffectParamsTS();
			}
		}

		private Color GetDiffuseColor( bool p_isSelected )
		{
			Color diffuse;
			if ( p_isSelected )
			{
				diffuse = new Color(255,255,255);
			}
			else
			{
				// Depth-1 entries are top-level roots, matched case-insensitively through ToLower.
				if( Depth == 1 )
				{
					switch( Name.ToLower() )
					{
						case "c:\\":
							diffuse = new Color(255,255,0);
							break;
						case "d:\\":
							diffuse = new Color(100,255,0);
							break;
						case "e:\\":
							diffuse = new Color(52,52,255);
							break;
						default:
							diffuse = new Color(0,0,255);
							break;
					}

				}
				else
				{
					DirEntity parent = (m_parent as DirEntity);
					// Climbs until the parent is MyComputerEntity, so parentRoot becomes the
					// top-level entry that contains this directory.
					Entity parentRoot = m_parent;
					while( !(parentRoot.Parent is MyComputerEntity) )
					{
						parentRoot = parentRoot.Parent;
					}
					// Even rows get the bright tint and odd rows the dark one, which gives
					// alternating bands within the parent's layout.
					int row = parent.m_layoutStrategy.GetRow(SortingRank);
					switch( parentRoot.Name.ToLower() )
					{
						case "favorites":
							if( row%2 == 0 )
							{
								diffuse = new Color(190,143,197);
							}
							else
							{
								diffuse = new Color(66,50,68);
							}
							break;
						case "documents":
						case "my documents":
							if( row%2 == 0 )
							{
								diffuse = new Color(255,100,100);
							}
							else
							{
								diffuse = new Color(89,35,35);
							}
							break;
						case "c:\\":
							if( row%2 == 0 )
							{
								diffuse = new Color(255,255,0);
							}
							else
							{
								diffuse = new Color(89,89,0);
							}
							break;
						case "d:\\":
							if( row%2 == 0 )
							{
								diffuse = new Color(100,255,0);
							}
							else
							{
								diffuse = new Color(35,89,0);
							}
							break;
						case "e:\\":
							if( row%2 == 0 )
							{
								diffuse = new Color(52,52,255);
							}
							else
							{
								diffuse = new Color(18,18,89);
							}
							break;
						case "g:\\":
							if( row%2 == 0 )
							{
								diffuse = new Color(52,52,255);
							}
							else
							{
								diffuse = new Color(18,18,89);
							}
							break;
						default:
							if( row%2 == 0 )
							{
								diffuse = new Color(0,0,255);
							}
							else
							{
								diffuse = new Color(0,0,89);
							}
							break;
					}
				}
			}
			return diffuse;
		}

		internal override XnaSM.WWEffectParam GetPreferredEffectParam(double p_factor)
		{
			Color meshDiffuse = GetCurrentDiffuseColor( GetDiffuseColor(true), GetDiffuseColor(false), m_isSelected, p_factor);
			XnaSM.NormalMapEffect effect = m_EntityManager.SceneManager.GetWWEffect( typeof(XnaSM.NormalMapEffect) ) as XnaSM.NormalMapEffect;
			XnaSM.NormalMapEffectParam mapParam = effect.GetEffectParam( meshDiffuse, m_opacity );
			return mapParam;
		}

		public override bool HasForceField()
		{
			return true;
		}

		public Entity GetTooLargeChild( bool p_almost )
		{
			// Files are tested against the smaller client dimension. Directories are tested
			// against half of it when p_almost is set. Worked: an 800x600 client gives 600 for
			// files and 300 for directories.
			int minWidthHeight = Math.Min( Main.Controller.g_controller.MainControl.ClientRectangle.Width, Main.Controller.g_controller.MainControl.ClientRectangle.Height );
			int minimum = p_almost ? (int)(minWidthHeight*0.5) : minWidthHeight;
			foreach( Entity e in ChildrenCopyTS )
			{
				bool isSelectable;
				// Only a child that is both too large and selectable counts, and the first one in
				// child order is returned.
				if( SphereBrowser.g_sphereBrowserWidget.IsEntityTooLarge( e, e.IsFile?minWidthHeight:minimum, out isSelectable ) && isSelectable )
					return e;
			}
			return null;
		}

		public bool OneChildTooLarge()
		{
			// Only subdirectory children are compared. Worked: size 100 at depth 5 gives a limit
			// of 100*(0.55+0.06)=61, so a child of size 62 is too large.
			float childrenSize = EstimatedSize;
			float bestSize = 0.0f;
			foreach( Entity e in ChildrenCopyTS )
			{
				if( e is DirEntity )
				{
					float s = e.EstimatedSize;
					if( s > bestSize )
						bestSize = s;
				}
			}
			if( bestSize > childrenSize*(0.55f+Depth*0.012f) )
				return true;
			return false;
		}

		/// <summary>
		/// Sums p_mul + p_mul^2 + ... over p_depth terms, then adds p_hypparam times the next
		/// power. Worked: depth 2, mul 0.9 and hypparam 0.5 give 0.9+0.81+0.5*0.729 ≈ 2.07.
		/// </summary>
		private float FOVScale( int p_depth, float p_hypparam, float p_mul )
		{
			float FOVScale = 0.0f;
			float FOVMul = p_mul;
			if( p_depth > 3)
				FOVMul = p_mul;
			while( p_depth > 0 )
			{
				FOVScale += FOVMul;
				FOVMul *= p_mul;
				p_depth--;
			}
			FOVScale += p_hypparam * FOVMul;
			return FOVScale;
		}

		public void SetCamFOV()
		{
			// Maps the hyperbolic power to an offset: a power of 5 gives 0, and a power of 25.5
			// gives 1.
			float hypparam = (PhysicsVolume.HypParam.Power-5.0f)/20.5f;
			float scale = FOVScale(Depth, hypparam, 0.9f)*0.12f;
			Camera cam = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
			float fov;
			try
			{
				// The field of view narrows from pi/4 by the depth-based scale and is clamped to
				// the range 0..pi.
				fov = (float)(Math.PI/4.0f - scale);
				if( fov < 0.0f )
					fov = 0.0f;
				if( fov > Math.PI )
					fov = (float)Math.PI;
				cam.SetFieldOfView( fov );
			}
			catch
			{
			}
			// This equals 1-4*scale/pi, so it is 1 when scale is 0. The look point moves toward
			// x=0 as the view narrows.
			float distFromVisPlaneToLook = (float)((Math.PI/4.0f - scale)/Math.PI*4);
			Vector3 lookShift = new Vector3(-200.0f*distFromVisPlaneToLook,0.0f,0.0f);
			Vector3 eyeShift = new Vector3( 0.0f, 0.0f, -3000.0f );
			cam.SetViewParameters( eyeShift, lookShift );
		}

		public void SetCamFOV1()
		{
			Camera cam = Main.Controller.g_renderingManager.GetView(0).ThreadUnsafeCamera;
			float size = EstimatedSize*2;
			float dist = (cam.EyeLocation - Pos).Length();
			// The angle subtended by twice the estimated size at the current eye distance, widened
			// by 25%.
			float fov = (float)System.Math.Atan2( size, dist ) * 1.25f; // eyelocation -> position 
			cam.SetFieldOfView( fov );
		}

		private int m_depth;
		protected DirectoryInfo m_directoryInfo;
		private ISortingStrategy m_sortingStrategy;
		private ILayoutStrategy m_layoutStrategy;
		private bool m_bParsingBegan = false;
		private bool m_bParsingFinished = false;
		private string m_toolTip = null;

		static private char[] g_dollar = new char[1] {'$'};
	}
}
