/*
 * Keeps the scene's content and draws it each frame. Init creates the two lighting effects, the
 * text SpriteBatch and the line manager, and hooks the device's lost, reset and disposing events,
 * so it must run before Render. Meshes live inside the WWEffect objects and are routed to their
 * effect through each mesh's EffectParam. Labels and lines sit in string-keyed dictionaries that
 * are locked on every change, so other threads can edit them while Render runs. Render draws
 * loaded models first, then all effect meshes in two passes, then glowing lines, and finally
 * labels inside one sprite batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using XnaUtils;

namespace XnaSM {
	public class SceneManager : ISceneManager {
		private GraphicsDevice  m_device;
		private SpriteBatch     m_textSprite;
		private CameraData      m_cameraData;

		/// <summary>
		/// Init adds NormalMapEffect at index 0 and SpecularEffect at index 1, and GetWWEffect
		/// relies on that order.
		/// </summary>
		private List<WWEffect>         m_wwEffects = new List<WWEffect>();
		/// <summary>
		/// Keyed by the caller's guid string; adding under an existing key replaces the earlier
		/// label.
		/// </summary>
		private Dictionary<string, Label3D>  m_labels   = new Dictionary<string, Label3D>(100);
		private Dictionary<string, Line3D>   m_lines    = new Dictionary<string, Line3D>(100);
		private LineManager                  m_lineManager = new LineManager();

		private List<XnaModel>  m_xnaModels = new List<XnaModel>();

		public SceneManager(GraphicsDevice p_device) {
			m_device = p_device;
		}

		internal GraphicsDevice Device {
			get {
				return m_device;
			}
		}

		internal CameraData CameraData {
			get {
				return m_cameraData;
			}
		}

		internal SpriteBatch TextSprite {
			get {
				return m_textSprite;
			}
		}

		public int FaceCount {
			get {
				// Sums FaceCount over every effect, giving 0 before Init because the list is then
				// empty.
				int t_retval = 0;
				foreach (WWEffect t_wwEffect in m_wwEffects) {
					t_retval  += t_wwEffect.FaceCount;
				}
				return t_retval;
			}
		}

		public int MeshCount {
			get {
				int t_retval = 0;
				foreach (WWEffect t_wwEffect in m_wwEffects) {
					t_retval  += t_wwEffect.MeshCount;
				}
				return t_retval;
			}
		}

		public void Init() {
			// With no device, nothing is set up: the effect list stays empty and m_textSprite
			// stays null.
			if (m_device == null) {
				return;
			}

			m_wwEffects.Add(new NormalMapEffect(this));
			m_wwEffects.Add(new SpecularEffect(this));

			// Called directly so the sprite batch and effect resources exist before the first
			// frame; the events subscribed below only fire on later device changes.
			OnCreateDevice(this, null);
			OnResetDevice(this, null);

			m_lineManager.Init(m_device, null);
			m_device.DeviceLost  += OnLostDevice;
			m_device.DeviceReset += OnResetDevice;
			m_device.Disposing   += OnDestroyDevice;
		}

		public void Exit() {
		}

		public void Render(CameraData p_cameraData) {
			// Stored before drawing because DrawModel reads the view and projection matrices from
			// m_cameraData.
			m_cameraData = p_cameraData;

			for (int i = 0; i < m_xnaModels.Count; i++) {
				DrawModel(m_xnaModels[i].Model, m_xnaModels[i].WorldMx);
			}

			// Set after the models because DrawModel leaves the device in opaque blending.
			m_device.BlendState = BlendState.AlphaBlend;

			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.RenderMeshes(false);
			}
			// Every effect's meshes are drawn with false before any are drawn with true, so the
			// second group lands over all of the first.
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.RenderMeshes(true);
			}

			// Copies the lines under the lock, so drawing runs without holding it and concurrent
			// AddLine or RemoveLine calls cannot change the collection mid-loop.
			List<Line3D> t_lines = new List<Line3D>();
			lock (m_lines) {
				foreach (Line3D t_line in m_lines.Values) {
					t_lines.Add(t_line);
				}
			}
			m_lineManager.Draw(t_lines, 0f, Color.Transparent, p_cameraData, 0f, "Glow");

			Label3D[] t_labels;
			lock (m_labels) {
				t_labels = new Label3D[m_labels.Count];
				m_labels.Values.CopyTo(t_labels, 0);
			}
			// All labels share one Begin/End pair on m_textSprite with alpha blending.
			m_textSprite.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
			foreach (Label3D t_label in t_labels) {
				t_label.Render();
			}
			m_textSprite.End();
		} 

		private void DrawModel(Model p_model, Matrix p_worldMx) {
			// Blend, depth and texture wrap states are reset for every model because the rest of
			// Render changes the blend state.
			m_device.BlendState = BlendState.Opaque;
			m_device.DepthStencilState = DepthStencilState.Default;
			m_device.SamplerStates[0].AddressU = TextureAddressMode.Wrap;
			m_device.SamplerStates[0].AddressV = TextureAddressMode.Wrap;

			foreach (ModelMesh t_mesh in p_model.Meshes) {

				// Every effect on the model must be a BasicEffect, or the foreach cast throws
				// InvalidCastException.
				foreach (BasicEffect t_bEffect in t_mesh.Effects) {
					t_bEffect.EnableDefaultLighting();
					t_bEffect.View       = m_cameraData.ViewMx;
					t_bEffect.Projection = m_cameraData.ProjectionMx;
					t_bEffect.World      = p_worldMx;
				}
				t_mesh.Draw();
			}
		}

		public void AddMesh(EffectMesh p_effectMesh) {
			// The mesh's own EffectParam picks the effect, so m_wwEffects is not searched.
			p_effectMesh.EffectParam.WWEffect.AddMesh(p_effectMesh);
		}

		public void RemoveMesh(EffectMesh p_effectMesh) {
			// Stops at the first effect that reports removing the mesh; if no effect holds it,
			// nothing happens.
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				if (t_wwEffect.RemoveMesh(p_effectMesh)) {
					return;
				}
			}
		}

		public bool ChangeEffectParam(EffectMesh p_effectMesh, WWEffectParam p_effectParam) {
			// The new parameter must belong to the same effect as the mesh's current one. The
			// method returns true at the first non-null result and false if every effect returns
			// null.
			Debug.Assert(p_effectMesh.EffectParam.WWEffect == p_effectParam.WWEffect);
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				EffectMesh t_newEffectMesh = t_wwEffect.ChangeEffectParam(p_effectMesh, p_effectParam);
				if (t_newEffectMesh != null) {
					return true;
				}
			}
			return false;
		}

		public void MultiplyWorldMatrices(Matrix p_matrix) {
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.MultiplyWorldMatricesTS(p_matrix);
			}
		}

		public bool SetWorldMatrix(EffectMesh p_effectMesh, Matrix p_matrix) {
			return p_effectMesh.EffectParam.WWEffect.SetWorldMatrix(p_effectMesh, p_matrix);
		}

		public WWEffect GetWWEffect(System.Type p_type) {
			// Returns null until Init has added both effects.
			if (m_wwEffects.Count < 2) {
				return null;
			}
			if (p_type == typeof(NormalMapEffect)) {
				return m_wwEffects[0];
			}
			else if (p_type == typeof(SpecularEffect)) {
				return m_wwEffects[1];
			}

			Debug.Fail("An effect is missing");
			return null;
		}

		public void AddLabel(String p_guid, string p_text, Vector3 p_position, BitmapFont p_font, System.Drawing.Color p_color, Label3DAlignment p_alignment) {
			// Copies the System.Drawing colour channel by channel into an XNA Color, keeping
			// alpha.
			Color t_color = new Color(p_color.R, p_color.G, p_color.B, p_color.A);

			Label3D t_label = new Label3D(this, p_guid, p_text, p_position, p_font, t_color, p_alignment);

			lock (m_labels) {
				m_labels[p_guid] = t_label;
			}
		}

		public bool RemoveLabel(String p_guid) {
			lock (m_labels) {
				return m_labels.Remove(p_guid);
			}
		}

		public bool SetLabelPosition(String p_guid, Vector3 p_position) {
			Label3D t_label = null;
			lock (m_labels) {
				// The lookup happens under the lock, but Position is assigned after the lock is
				// released.
				if (!m_labels.TryGetValue(p_guid, out t_label)) {
					return false;
				}
			}
			t_label.Position = p_position;
			return true;
		}

		public bool SetLabelPositionAndFont(String p_guid, Vector3 p_position, BitmapFont p_font) {
			Label3D t_label = null;
			lock (m_labels) {
				if (!m_labels.TryGetValue(p_guid, out t_label)) {
					return false;
				}
				// A different font builds a new Label3D with the old text, colour and alignment
				// under the same key. The same font changes only the position.
				if (t_label.Font != p_font) {
					Label3D t_newLabel = new Label3D(this, p_guid, t_label.Text, p_position, p_font, t_label.Color, t_label.Alignment);
					m_labels[p_guid] = t_newLabel;
					return true;
				}	// if (t_label.Font != p_font) {
			}

			t_label.Position = p_position;
			return true;
		}

		public bool SetLabelHighLight(String p_guid, bool p_highLight) {
			Label3D t_label = null;
			lock (m_labels) {
				if (!m_labels.TryGetValue(p_guid, out t_label)) {
					return false;
				}
			}
			t_label.HighLight = p_highLight;
			return true;
		}

		public bool SetLabelAlignment(String p_guid, Label3DAlignment p_alignment) {
			Label3D t_label = null;
			lock (m_labels) {
				if (!m_labels.TryGetValue(p_guid, out t_label)) {
					return false;
				}
			}
			t_label.Alignment = p_alignment;
			return true;
		}

		/// <summary>
		/// Read without taking the lock.
		/// </summary>
		public int LabelCount { get { return m_labels.Count; } }

		public void AddLine(String p_guid, Vector3 p_startPos, Vector3 p_endPos, float p_radius, System.Drawing.Color p_color) {
			Color t_color = new Color(p_color.R, p_color.G, p_color.B, p_color.A);

			Line3D t_line   = new Line3D(p_startPos, p_endPos, p_radius, t_color);

			lock (m_lines) {
				// Adding under an existing key replaces that line.
				m_lines[p_guid] = t_line;
			}
		}

		public bool RemoveLine(String p_guid) {
			lock (m_lines) {
				return m_lines.Remove(p_guid);
			}
		}

		public void ClearLines() {
			lock (m_lines) {
				m_lines.Clear();
			}
		}

		public void AddXnaModel(XnaModel p_xnaModel) {
			m_xnaModels.Add(p_xnaModel);
		}
	
		public BoundingSphere CalculateUnionBoundingSphere() {
			return new BoundingSphere();
		}

		public void OnCreateDevice (object sender, EventArgs e) {
			// Init calls this once; it is not subscribed to any device event.
			m_textSprite   = new SpriteBatch(m_device); 
		}

		public void OnLostDevice (object sender, EventArgs e) {
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.OnLostDevice(sender, e);
			}
		}

		public void OnResetDevice (object sender, EventArgs e) {
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.OnResetDevice(sender, e);
			}
		}

		public void OnDestroyDevice(object sender, EventArgs e) {
			foreach (WWEffect t_wwEffect in m_wwEffects) {
				t_wwEffect.OnDestroyDevice(sender, e);
			}

			// Disposed after every effect has handled the destroy event.
			m_textSprite.Dispose();
		}
	}
}
