/*
 * Groups scene geometry into render batches, keyed first by shader effect and then by material
 * settings. Each WWEffect subclass owns one shader and a list of WWEffectParam materials. Each
 * material owns a UnionMesh that collects the EffectMesh entries (geometry, world matrix, guid)
 * sharing it. Callers get a material from GetEffectParam, then call AddMesh to register it.
 * RenderMeshes copies the material list under a reader lock, sets per-frame camera values, and
 * draws only the materials whose transparency matches the requested pass. Label3D places text at a
 * projected screen point, and Line3D maps a 3D segment onto the z = 0 plane.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;


namespace XnaSM
{
	/// <summary>
	/// A mesh together with its placement and material. EffectParam and Guid are read-only, so
	/// moving a mesh to another material means building a new EffectMesh, as ChangeEffectParam
	/// does.
	/// </summary>
	public class EffectMesh
	{
		string m_guid;
		GeometryMesh m_Mesh;
		Matrix	m_worldMx;
		/// <summary>
		/// Selects the UnionMesh that holds this mesh; SetWorldMatrix finds the mesh through it.
		/// </summary>
		WWEffectParam m_effectParam;

		public EffectMesh(GeometryMesh p_Mesh, Matrix p_World, string p_guid, WWEffectParam p_effectParam)
		{
			m_Mesh = p_Mesh;
			m_worldMx = p_World;
			m_guid = p_guid;
			m_effectParam = p_effectParam;
		}

		public GeometryMesh	Mesh { get { return m_Mesh; } set { m_Mesh = value; }}
		public Matrix WorldMx { get { return m_worldMx; } set { m_worldMx = value; }}
		public string Guid { get { return m_guid; }}
		public WWEffectParam EffectParam { get { return m_effectParam; }}
	}

	/// <summary>
	/// Subclass constructors must set m_effect, m_vertexDeclaration and m_nVertices before
	/// RenderMeshes runs, because it reads all three.
	/// </summary>
	public abstract class WWEffect:SharedResource
	{
		protected SceneManager m_sceneManager;
		protected Effect m_effect;
		/// <summary>
		/// Holds one entry per distinct material instance and is guarded by m_wwLock. An entry is
		/// dropped when its UnionMesh becomes empty.
		/// </summary>
		protected List<WWEffectParam> m_effectParams = new List<WWEffectParam>();

		/// <summary>
		/// Cached totals, refreshed only by AddMesh and RemoveMesh through
		/// CalculateMeshAndFaceCount.
		/// </summary>
		int m_nMeshes;
		int m_nFaces;

		protected VertexDeclaration m_vertexDeclaration;
		/// <summary>
		/// Subclasses set this from the length of their vertex element array; RenderMeshes passes
		/// it as the vertex count of its buffer.
		/// </summary>
		protected int m_nVertices;

		internal WWEffect(SceneManager p_sceneManager)
		{
			m_sceneManager = p_sceneManager;
		}

		internal int MeshCount { get { return m_nMeshes; }}
		internal int FaceCount { get { return m_nFaces; }}

		/// <summary>
		/// Rebuilds both totals from scratch. Example: two materials holding 3 and 2 meshes give
		/// m_nMeshes = 5. Its callers hold the writer lock while it reads the list.
		/// </summary>
		void CalculateMeshAndFaceCount()
		{
			m_nMeshes = 0;
			m_nFaces = 0;
			foreach (WWEffectParam param in m_effectParams)
			{
				m_nMeshes += param.UnionMesh.MeshCount;
				m_nFaces += param.UnionMesh.FaceCount;
			}
		}

		internal void OnLostDevice(object sender, System.EventArgs e)
		{

		}

		internal void OnResetDevice(object sender, System.EventArgs e)
		{

		}

		internal void OnDestroyDevice(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Binds a temporary vertex buffer and calls PreRender once for camera values. For each
		/// matching material it then sets the material values and has its UnionMesh draw with every
		/// pass of the current technique.
		/// </summary>
		internal void RenderMeshes(bool p_drawTransparent)
		{
			VertexBuffer vb = new VertexBuffer(m_sceneManager.Device, m_vertexDeclaration, m_nVertices, BufferUsage.WriteOnly);
			m_sceneManager.Device.SetVertexBuffer(vb);

			PreRender();

			int nPasses = m_effect.CurrentTechnique.Passes.Count;

			WWEffectParam[] paraArray = null;
			base.m_wwLock.RwLock.AcquireReaderLock(-1);
			try
			{
				// Iterating a copy lets other threads add or remove materials while drawing
				// continues outside the lock, without breaking the enumeration.
				paraArray = m_effectParams.ToArray();
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseReaderLock();
			}

			foreach (WWEffectParam param in paraArray)
			{
				// With p_drawTransparent false, only materials with opacity of at least 0.9999 are
				// drawn. With true, only those below it are drawn.
				if (param.IsTransparent != p_drawTransparent)
					continue;

				// Material values go into the shared Effect, so they must be set before this
				// material's meshes render and are overwritten by the next material.
				param.PreRender(m_effect);

				param.UnionMesh.Render(m_effect, nPasses);
			}
			vb.Dispose();
		}

		/// <summary>
		/// List.Contains compares materials by Equals. WWEffectParam does not override it here, so
		/// this is reference equality, and meshes share a batch only when they carry the same
		/// instance, such as one returned by GetEffectParam.
		/// </summary>
		internal void AddMesh(EffectMesh p_effectMesh)
		{
			base.m_wwLock.RwLock.AcquireWriterLock(-1);
			try
			{
				if (!m_effectParams.Contains(p_effectMesh.EffectParam))
					m_effectParams.Add(p_effectMesh.EffectParam);
				p_effectMesh.EffectParam.UnionMesh.AddMesh(p_effectMesh);
				CalculateMeshAndFaceCount();
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Asks each material's UnionMesh to drop the mesh and stops at the first one that does. If
		/// that material is now empty it is removed. Returns false when no material held the mesh;
		/// the totals are recomputed either way.
		/// </summary>
		internal bool RemoveMesh(EffectMesh p_effectMesh)
		{
			WWEffectParam findParam = null;
			base.m_wwLock.RwLock.AcquireWriterLock(-1);
			try
			{
				foreach (WWEffectParam param in m_effectParams)
				{
					if (param.UnionMesh.RemoveMesh(p_effectMesh))
					{
						findParam = param;
						break;
					}
				}

				if (findParam != null)
				{
					if (findParam.UnionMesh.MeshCount == 0)
						m_effectParams.Remove(findParam);
				}
				CalculateMeshAndFaceCount();
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseWriterLock();
			}

			return (findParam != null);
		}

		/// <summary>
		/// Moves a mesh to p_newEffectParam: it removes the mesh from the material that held it,
		/// drops that material if empty, and registers the new one. It then adds a fresh EffectMesh
		/// with the same geometry, matrix and guid. Returns null, with the lock still released by
		/// finally, if no material held the mesh. Callers should keep the returned instance, since
		/// the old one still points at the old material.
		/// </summary>
		internal EffectMesh ChangeEffectParam(EffectMesh p_effectMesh, WWEffectParam p_newEffectParam)
		{
			EffectMesh newEffectMesh = null;

			base.m_wwLock.RwLock.AcquireWriterLock(-1);
			try
			{
				WWEffectParam findParam = null;
				foreach (WWEffectParam param in m_effectParams)
				{
					if (param.UnionMesh.RemoveMesh(p_effectMesh))
					{
						findParam = param;
						break;
					}
				}

				if (findParam == null)
					return null;

				if (findParam.UnionMesh.MeshCount == 0)
					m_effectParams.Remove(findParam);

				if (!m_effectParams.Contains(p_newEffectParam))
					m_effectParams.Add(p_newEffectParam);

				newEffectMesh = new EffectMesh(p_effectMesh.Mesh, p_effectMesh.WorldMx, p_effectMesh.Guid, p_newEffectParam);
				p_newEffectParam.UnionMesh.AddMesh(newEffectMesh);
			}
			finally
			{
				System.Threading.Thread.MemoryBarrier();
				base.m_wwLock.RwLock.ReleaseWriterLock();
			}

			return newEffectMesh;

		}

		/// <summary>
		/// Applies p_matrix to every mesh of every material under one writer lock, so rendering
		/// never sees a partly updated set.
		/// </summary>
		internal void MultiplyWorldMatricesTS(Matrix p_matrix)
		{
			base.m_wwLock.RwLock.AcquireWriterLock(-1);
			try
			{
				foreach (WWEffectParam param in m_effectParams)
				{
					param.UnionMesh.MultiplyWorldMatrices(p_matrix);
				}
			}
			finally
			{
				System.Threading.Thread.MemoryBarrier();
				base.m_wwLock.RwLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Finds the mesh through its own EffectParam. It therefore needs the instance currently
		/// registered, meaning the one ChangeEffectParam returned after a move.
		/// </summary>
		internal bool SetWorldMatrix(EffectMesh p_effectMesh, Matrix p_matrix)
		{
			base.m_wwLock.RwLock.AcquireWriterLock(-1);
			try
			{
				return p_effectMesh.EffectParam.UnionMesh.SetWorldMatrix(p_effectMesh, p_matrix);
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Called once per RenderMeshes, before any material, to load per-frame camera and light
		/// values.
		/// </summary>
		internal abstract void PreRender();

		/// <summary>
		/// Receives one mesh's world matrix and its inverse transpose, for effects that set
		/// per-mesh transforms.
		/// </summary>
		internal abstract void PreRenderSeparateMesh(Matrix p_worldMatrix, Matrix p_inverseTransposedWorldMatrix);
	}


	/// <summary>
	/// Uses fixed diffuse, normal and cube textures with two lights. Light 1 has a fixed direction;
	/// light 2 is reset every frame from the camera.
	/// </summary>
	public class NormalMapEffect:WWEffect
	{
		Texture2D	m_diffuseMap;
		Texture2D	m_normalMap;
		TextureCube	m_cubeTexture;

		//light parameters
		Vector3		m_LightDirInverse1 = new Vector3(-0.5f, 1.0f, 0.0f);
		/// <summary>
		/// Overwritten in each PreRender with the negated camera direction.
		/// </summary>
		Vector3		m_LightDirInverse2 = new Vector3(-1.0f, 0.0f, 0.0f);
		Matrix		m_cameraViewMx;
		Matrix		m_cameraProjectionMx;
		Matrix		m_inverseCameraViewMx;

		/// <summary>
		/// Sent to the shader's "Bumpy" parameter once, in the constructor.
		/// </summary>
		float		m_bumpiness = 0.00f;


		internal NormalMapEffect(SceneManager p_sceneManager)
			:base(p_sceneManager)
		{
			m_vertexDeclaration = new VertexDeclaration(VertexPositionNormalTextureTangentBinormal.VertexElements);
			m_nVertices = VertexPositionNormalTextureTangentBinormal.VertexElements.GetLength(0);

			m_effect = ResourceCache.GetGlobalInstance().CreateEffectFromFile(m_sceneManager.Device, Base.FindMediaFile("NormalMapAndReflection.fx"));

			//create textures
			m_diffuseMap = ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_sceneManager.Device, Base.FindMediaFile("ceiling6.jpg"));
			m_normalMap = ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_sceneManager.Device, Base.FindMediaFile("FieldstoneBumpDOT3.jpg"));
			m_cubeTexture = ResourceCache.GetGlobalInstance().CreateCubeTextureFromFile(m_sceneManager.Device, Base.FindMediaFile("EnvironmentCube.dds"));


			//Light 1 parameters
			m_LightDirInverse1.Normalize();
			// After normalizing, (-0.5, 1, 0) becomes about (-0.447, 0.894, 0). It is passed as
			// four floats with w = 1.
			m_effect.Parameters["LightDirInverse1"].SetValue(new float[]{m_LightDirInverse1.X, m_LightDirInverse1.Y, m_LightDirInverse1.Z, 1});
			m_effect.Parameters["LightIntensity1"].SetValue(1.0f);
			m_effect.Parameters["LightIntensity2"].SetValue(1.5f);

			// Light 1 colour is (1, about 0.847, about 0.145, 1).
			m_effect.Parameters["LightColor1"].SetValue(new Vector4(1.0f, 216.0f/255, 37.0f/255, 1));
			m_effect.Parameters["LightColor2"].SetValue(Color.White.ToVector4());

			//set textures
			m_effect.Parameters["colorTexture"].SetValue(m_diffuseMap);
			m_effect.Parameters["normalTexture"].SetValue(m_normalMap);
			m_effect.Parameters["envTexture"].SetValue(m_cubeTexture);
			m_effect.Parameters["Bumpy"].SetValue(m_bumpiness);
		}

		/// <summary>
		/// Returns a registered material whose colour and opacity match, searched under the reader
		/// lock. Otherwise it creates a new one, which joins m_effectParams only when AddMesh
		/// receives a mesh carrying it.
		/// </summary>
		public NormalMapEffectParam GetEffectParam(Color p_diffuseColor, float p_opacity)
		{
			base.m_wwLock.RwLock.AcquireReaderLock(-1);
			try
			{
				for (int i = 0; i < m_effectParams.Count; ++i)
				{
					NormalMapEffectParam param = m_effectParams[i] as NormalMapEffectParam;
					if (param.IsEqualEffectParam(p_diffuseColor, p_opacity))
						return param;
				}
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseReaderLock();
			}

			NormalMapEffectParam newParam = new NormalMapEffectParam(m_sceneManager, this, p_diffuseColor, p_opacity);
			return newParam;

		}

		internal override void PreRenderSeparateMesh(Matrix p_worldMatrix, Matrix p_inverseTransposedWorldMatrix)
		{
			m_effect.Parameters["WorldIT"].SetValue(p_inverseTransposedWorldMatrix);

			// XNA multiplies row vectors, so world comes first, then view, then projection.
			Matrix worldViewProjectionMatrix = p_worldMatrix * m_cameraViewMx * m_cameraProjectionMx;
			m_effect.Parameters["WorldViewProj"].SetValue(worldViewProjectionMatrix);
			m_effect.Parameters["World"].SetValue(p_worldMatrix);
		}

		internal override void PreRender()
		{
			m_cameraViewMx = m_sceneManager.CameraData.ViewMx;
			m_cameraProjectionMx = m_sceneManager.CameraData.ProjectionMx;

			// The inverse view maps view space back to world space; it is computed once per frame,
			// not per mesh.
			m_inverseCameraViewMx = Matrix.Invert(m_cameraViewMx); 
			m_effect.Parameters["ViewInv"].SetValue(m_inverseCameraViewMx);

			// Light 2 points along the reverse of the viewing direction, so it follows the camera
			// as it turns.
			m_LightDirInverse2 = -m_sceneManager.CameraData.CameraDirNormalized;
			m_effect.Parameters["LightDirInverse2"].SetValue(new float[]{m_LightDirInverse2.X, m_LightDirInverse2.Y, m_LightDirInverse2.Z, 1});

		}
	}



	/// <summary>
	/// each WWEffect hold a UnionMesh that hold all meshs of the element that being rendered under the WWEffect
	/// WWEffectParam hold information of rendering properties, 
	/// such as background image, diffuse color, opacity(transparent or not)...
	/// these different rendering properties requiry that create differrent WWEffectParam even under the same WWEffect
	/// </summary>
	public abstract class WWEffectParam
	{
		protected SceneManager m_sceneManager;
		UnionMesh m_unionMesh;
		WWEffect m_wwEffect;

		internal WWEffectParam(SceneManager p_sceneManager, WWEffect p_wwEffect)
		{
			m_sceneManager = p_sceneManager;
			m_wwEffect = p_wwEffect;
			// Each material builds its own UnionMesh with a back reference, so its mesh collection
			// lives and dies with the material.
			m_unionMesh = new UnionMesh(m_sceneManager, this);
		}

		internal WWEffect WWEffect { get { return m_wwEffect; }}

		/// <summary>
		/// Decides which RenderMeshes pass draws this material.
		/// </summary>
		internal abstract bool IsTransparent { get; }

		internal UnionMesh UnionMesh 
		{
			get { return m_unionMesh; }
			set { m_unionMesh = value; }
		}

		internal abstract void PreRender(Effect p_effect);
	}

	public class NormalMapEffectParam:WWEffectParam
	{
		Color m_diffuseColor;
		float m_opacity = 1.0f;

		internal NormalMapEffectParam(SceneManager p_sceneManager, WWEffect p_effect, Color p_diffuseColor, float p_opacity)
			:base(p_sceneManager, p_effect)
		{
			m_diffuseColor = p_diffuseColor;
			m_opacity = p_opacity;
		}

		/// <summary>
		/// An opacity of 1.0 counts as opaque; 0.99 counts as transparent.
		/// </summary>
		internal override bool IsTransparent { get { return m_opacity < 0.9999f; }}

		internal bool IsEqualEffectParam(Color p_diffuseColor, float p_opacity)
		{
			// Colour must match exactly, while opacity allows a tolerance of 0.0001, so 0.5 and
			// 0.50005 are treated as the same material.
			if (m_diffuseColor == p_diffuseColor && Math.Abs(m_opacity-p_opacity)<0.0001f)
				return true;
			return false;
		}

		internal override void PreRender(Effect p_effect)
		{
			p_effect.Parameters["Opacity"].SetValue(m_opacity);

			p_effect.Parameters["DiffuseColor"].SetValue(m_diffuseColor.ToVector4());
		}
	}



	public struct MyVertexPositionNormalTexture
	{
		/// <summary>
		/// Position takes 12 bytes at offset 0, the normal 12 bytes at offset 12, and the texture
		/// coordinate 8 bytes at offset 24, giving a 32-byte vertex.
		/// </summary>
		public static readonly VertexElement[]	VertexElements = new VertexElement[] 
		{
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
			new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
		};
	}

	public class SpecularEffect:WWEffect
	{
		internal SpecularEffect(SceneManager p_sceneManager)
			:base(p_sceneManager)
		{
			m_vertexDeclaration = new VertexDeclaration(MyVertexPositionNormalTexture.VertexElements);
			m_nVertices = MyVertexPositionNormalTexture.VertexElements.GetLength(0);

			m_effect = ResourceCache.GetGlobalInstance().CreateEffectFromFile(m_sceneManager.Device, Base.FindMediaFile("specular.fx"));
		}

		/// <summary>
		/// Also keys materials on the diffuse texture path, so the same colour and opacity with
		/// different textures give separate batches.
		/// </summary>
		public SpecularEffectParam GetEffectParam(string p_diffuseMapFullPath, Color p_diffuseColor, float p_opacity)
		{
			base.m_wwLock.RwLock.AcquireReaderLock(-1);
			try
			{
				for (int i = 0; i < m_effectParams.Count; ++i)
				{
					SpecularEffectParam param = m_effectParams[i] as SpecularEffectParam;
					if (param.IsEqualEffectParam(p_diffuseMapFullPath, p_diffuseColor, p_opacity))
						return param;
				}
			}
			finally
			{
				base.m_wwLock.RwLock.ReleaseReaderLock();
			}

			SpecularEffectParam newParam = new SpecularEffectParam(m_sceneManager, this, p_diffuseMapFullPath, p_diffuseColor, p_opacity);
			return newParam;
		}


		internal override void PreRender()
		{
			// Unlike NormalMapEffect, the light vector here is the camera direction itself, not
			// its negation.
			m_effect.Parameters["g_mView"].SetValue(m_sceneManager.CameraData.ViewMx);
			m_effect.Parameters["g_mProj"].SetValue(m_sceneManager.CameraData.ProjectionMx);

			Vector3 lightVector = m_sceneManager.CameraData.CameraDirNormalized;
			m_effect.Parameters["g_vLight"].SetValue(new float[]{lightVector.X, lightVector.Y, lightVector.Z, 1});
		}

		internal override void PreRenderSeparateMesh(Matrix p_worldMatrix, Matrix p_inverseTransposedWorldMatrix)
		{
			// Only the world matrix is used; the inverse transpose is ignored by this shader.
			m_effect.Parameters["g_mWorld"].SetValue(p_worldMatrix);
		}

	}

	public class SpecularEffectParam:WWEffectParam
	{
		Texture2D	m_diffuseMap;
		Color m_diffuseColor;
		float m_opacity = 1.0f;

		internal SpecularEffectParam(SceneManager p_sceneManager, WWEffect p_effect, string p_diffuseMapFullPath, Color p_diffuseColor, float p_opacity)
			:base(p_sceneManager, p_effect)
		{
			m_diffuseMap = ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_sceneManager.Device, p_diffuseMapFullPath);
			m_diffuseColor = p_diffuseColor;
			m_opacity = p_opacity;
		}

		internal override bool IsTransparent { get { return m_opacity < 0.9999f; }}

		internal bool IsEqualEffectParam(string p_diffuseMapFullPath, Color p_diffuseColor, float p_opacity)
		{
			// Fetches the texture for the path through the cache and compares it by reference. A
			// match therefore needs the cache to return the same Texture2D instance that was
			// stored at construction.
			Texture2D texture = ResourceCache.GetGlobalInstance().CreateTextureFromFile(m_sceneManager.Device, p_diffuseMapFullPath);
			if (m_diffuseMap == texture && m_diffuseColor == p_diffuseColor && Math.Abs(m_opacity - p_opacity)<0.0001f)
				return true;
			return false;
		}

		internal override void PreRender(Effect p_effect)
		{
			p_effect.Parameters["g_txScene"].SetValue(m_diffuseMap);
			p_effect.Parameters["Opacity"].SetValue(m_opacity);

			p_effect.Parameters["Diffuse"].SetValue(m_diffuseColor.ToVector4());
		}
	}

	/// <summary>
	/// A text label anchored at a world-space point, drawn in screen space with an optional icon to
	/// its left.
	/// </summary>
	internal class Label3D
	{
		string m_guid;
		string m_text;
		Vector3 m_position;

		XNAExtras.BitmapFont	m_font;
		BitmapText	m_bitmapText;
		Texture2D m_bitmapIcon;

		Color m_color;
		bool m_highLight = false;
		Label3DAlignment m_alignment;

		SceneManager m_sceneManager;

		internal Label3D(SceneManager p_sceneManager, string p_guid, string p_text, Vector3 p_position, XNAExtras.BitmapFont p_font, Color p_color, Label3DAlignment p_alignment)
		{
			m_sceneManager = p_sceneManager;
			m_guid = p_guid;
			m_text = p_text;
			m_position = p_position;
			m_font = p_font;
			m_color = p_color;
			m_alignment = p_alignment;
			m_highLight = false;
			// Text and colour are baked into the bitmap text, so SetProperties rebuilds it;
			// changes to alignment or highlight need no rebuild.
			m_bitmapText = ResourceCache.GetGlobalInstance().CreateBitmapText(m_text, m_font, p_color, true);
			m_bitmapIcon = ResourceCache.GetGlobalInstance().GetFileIcon(p_guid, m_font.GraphicsDevice);
		}

		internal string Guid { get { return m_guid; }}
		public string Text { get { return m_text; }}
		public Color Color { get { return m_color; }}
		public Label3DAlignment Alignment { get { return m_alignment; } set { m_alignment = value; }}
		internal Vector3 Position { get { return m_position; } set { m_position = value; }}
		internal XNAExtras.BitmapFont Font { get { return m_font; } set { m_font = value; }}

		internal void SetProperties(string p_text, Vector3 p_position, Color p_color)
		{
			m_text = p_text;
			m_position = p_position;
			m_color = p_color;
			m_bitmapText = ResourceCache.GetGlobalInstance().CreateBitmapText(m_text, m_font, m_color, true);
		}

		public bool HighLight { get { return m_highLight; } set { m_highLight = value; }}

		internal void Render()
		{
			// Identity world means m_position is already in world space. X and Y of the result are
			// viewport pixel coordinates.
			Vector3 point = m_sceneManager.Device.Viewport.Project(m_position, m_sceneManager.CameraData.ProjectionMx,
				m_sceneManager.CameraData.ViewMx, Matrix.Identity);

			int width = m_bitmapText.Width;
			Vector2 leftTop;
			// Example: projected point (300, 200), text width 100, LineHeight 20. CenteredXY gives
			// (250, 190), CenteredXBottomY gives (250, 180), and LeftXBottomY gives (300, 180).
			// Unknown values fall to the default and are centred.
			switch (m_alignment)
			{
				case Label3DAlignment.CenteredXY:
				default:
					leftTop = new Vector2((int)point.X - width/2, (int)point.Y - m_font.LineHeight/2);
					break;

			case Label3DAlignment.CenteredXBottomY:
				leftTop = new Vector2((int)point.X - width/2, (int)point.Y - m_font.LineHeight);
				break;

			case Label3DAlignment.LeftXBottomY:
				leftTop = new Vector2((int)point.X, (int)point.Y - m_font.LineHeight);
				break;
			}

			//draw icon
			if (m_bitmapIcon != null)
			{
				// With leftTop (250, 190) and LineHeight 20, the icon is drawn at (235, 195).
				m_sceneManager.TextSprite.Draw(m_bitmapIcon, new Vector2(leftTop.X - 16 + 1, leftTop.Y + m_font.LineHeight/2 - 8 + 3), Color.White);
			}

			m_bitmapText.DrawText(m_sceneManager.TextSprite, leftTop, m_highLight);

		}


	}

	/// <summary>
	/// A segment kept as 2D endpoints plus its length and angle. The 3D endpoints can be projected
	/// onto the z = 0 plane from the eye.
	/// </summary>
	internal class Line3D 
	{
		internal Vector2 p1, p2, rhoTheta; // rho is the magnitude, theta is the angle above positive X axis
		internal Vector3 m_p1, m_p2;
		internal float Rho   
		{ 
			get	{ return rhoTheta.X; }
		}

		internal float Theta 
		{ 
			get	{ return rhoTheta.Y; }
		}

		/// <summary>
		/// The Vector2 constructors that omit radius or colour keep these defaults.
		/// </summary>
		internal float radius = .1f;
		internal Color color  = Color.White;

		/// <summary>
		/// The 2D endpoints are still zero here, so Recalc yields rho 0 and theta 0 until
		/// Calculate2DPosOnXYPlane succeeds.
		/// </summary>
		internal Line3D(Vector3 p1, Vector3 p2, float p_radius, Color p_color)
		{
			m_p1 = p1;
			m_p2 = p2;
			radius = p_radius;
			color = p_color;
			Recalc();
		}

		internal Line3D(Vector2 p1, Vector2 p2)
		{
			this.p1 = p1;
			this.p2 = p2;
			Recalc();
		}

		internal Line3D(Vector2 p1, Vector2 p2, float radius)
		{
			this.p1 = p1;
			this.p2 = p2;
			this.radius = radius;
			Recalc();
		}

		internal Line3D(Vector2 p1, Vector2 p2, float radius, Color color)
		{
			this.p1 = p1;
			this.p2 = p2;
			this.radius = radius;
			this.color = color;
			Recalc();
		}


		internal void Move(Vector2 p1, Vector2 p2)
		{
			this.p1 = p1;
			this.p2 = p2;
			Recalc();
		}

		/// <summary>
		/// Must run after any change to p1 or p2, because WorldMatrix reads Theta. Example: p1
		/// (0,0) and p2 (3,4) give rho 5 and theta atan2(4,3), about 0.927 radians.
		/// </summary>
		internal void Recalc()
		{
			Vector2 e = p2 - p1;
			float rho = e.Length();
			float theta = (float)Math.Atan2(e.Y, e.X);
			rhoTheta = new Vector2(rho, theta);
		}

		/// <summary>
		/// Casts a ray from the eye through each 3D endpoint and intersects it with z = 0. Example:
		/// eye (0,0,-10) and m_p1 (2,0,-5) give l = (2,0,5) and factor 10/5 = 2, so p1 = (4,0). An
		/// endpoint whose Z is not above the eye's returns false. If only the second endpoint
		/// fails, p1 is already replaced and rhoTheta keeps its earlier value.
		/// </summary>
		internal bool Calculate2DPosOnXYPlane(CameraData p_cameraData)
		{
			Vector3 l = m_p1 - p_cameraData.EyeLocation;
			if (l.Z < 0.000001)
				return false;

			float eyeZToOnXYPlaneDistance = p_cameraData.EyeLocation.Z;
			float eyeToOnPlaneDistance = - eyeZToOnXYPlaneDistance / l.Z;
			float x = p_cameraData.EyeLocation.X + eyeToOnPlaneDistance * l.X;
			float y = p_cameraData.EyeLocation.Y + eyeToOnPlaneDistance * l.Y;
			p1 = new Vector2(x,y);

			l = m_p2 - p_cameraData.EyeLocation;
			if (l.Z < 0.000001)
				return false;
			eyeToOnPlaneDistance = - eyeZToOnXYPlaneDistance / l.Z;
			x = p_cameraData.EyeLocation.X + eyeToOnPlaneDistance * l.X;
			y = p_cameraData.EyeLocation.Y + eyeToOnPlaneDistance * l.Y;
			p2 = new Vector2(x,y);
			Recalc();
			return true;
		}

		/// <summary>
		/// Rotation applies first, then translation: the point (rho, 0, 0) rotates onto the
		/// segment's direction and then lands on p2.
		/// </summary>
		internal Matrix WorldMatrix()
		{
			Matrix rotation = Matrix.CreateRotationZ(Theta);
			Matrix translate = Matrix.CreateTranslation(p1.X, p1.Y, 0);
			return rotation * translate;
		}


	}

}
