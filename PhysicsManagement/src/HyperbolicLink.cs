/*
 * Transformation links that reshape a mesh's matrix from the rest of the chain into a fish-eye
 * layout around a parent volume, driven by the camera data. getTr pulls the next link's matrix,
 * scales it by how far the mesh faces the camera across its parent, and adds a translation away
 * from the view axis sized by the mesh's distance from that axis. Parent and main volumes are read
 * with DontInvoke, so their cached matrices are used. HyperbolicShiftedLink recomputes only on
 * Reset or while its parent is the folder in the shared ActiveFolderContainer; otherwise it reuses
 * its last scale and shift.
 */
using System;
using Microsoft.Xna.Framework;
using XnaUtils;

namespace PhysicsManagement
{
	//r(d(p), r, rs) = 0, wenn d > 2r
	//					 2r - d, wenn d > r
	//					 d, else
	//d = distance between objectcenter anc camera
	//r = radius
	//rs = scale constant

	public class HyperbolicParam
	{
		public float Power
		{
			get {return m_power;}
			set {m_power = value;}
		}

		private float m_power = 5;
	}

	public class HyperbolicLink: TransformationLink
	{
		public HyperbolicLink(ITransformationLink p_nextLink, CameraForceFieldData p_camData, PhysicsVolume p_parentVolume, PhysicsVolume p_mainSphere, int p_iNumAll, float p_radius, HyperbolicParam p_hypParam, float p_divider) : base(p_nextLink)
		{
			m_camData = p_camData;
			m_parentVolume = p_parentVolume;
			m_mainSphere = p_mainSphere;
			m_iNumAll = p_iNumAll;
			m_radius = p_radius;
			m_hypParam = p_hypParam;
			m_divider = p_divider;
		}

		/// <summary>
		/// Tent function: it equals the distance up to p_radius, falls to 0 at twice p_radius and
		/// stays 0 beyond; with radius 10, distances 5 and 15 give 5 and 25 gives 0.
		/// </summary>
		private float ShiftFunction(float p_dist, float p_radius, float p_scale)
		{
			if(p_dist > 2 * p_radius) 
				return 0;
			if(p_dist > p_radius) 
				return 2 * p_radius - p_dist;
			return p_dist;
		}

		public override Matrix getTr(TransformationRequestType p_request)
		{
			m_storedTr = m_nextLink.getTr(p_request);
			// The cube root of the determinant is the chain matrix's uniform scale, which sizes
			// the shift in CalcZoom.
			m_det = (float)Math.Pow(m_storedTr.Determinant(), (double)1/3);
			float frac = RelativeSphereSize();
			float fshift = CalcZoom(ref m_shift);
			if(frac < 0) frac = 0;
			if(frac > 1) frac = 1;
			if(fshift < 1) fshift = 1;
			// The scale interpolates from 1 to the zoom by frac: frac 0.5 and zoom 3 give 2. With
			// XNA's row vectors it acts in mesh space before the chain matrix, and m_shift
			// translates afterwards.
			return Matrix.CreateScale(1 - frac + frac * fshift) * m_storedTr * m_shift;
		}

		/// <summary>
		/// Takes the cosine between the mesh-to-parent and eye-to-parent directions, maps it from
		/// [-1, 1] to [0, 1] and raises it to Power: a mesh facing the camera gives 1, and a cosine
		/// of 0 gives 0.5^5 = 0.03125.
		/// </summary>
		private float RelativeSphereSize()
		{
			Vector3 objcenter = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
			float objradius = (float)Math.Pow(m_storedTr.Determinant(), (double)1/3);
			Vector3 parentcenter = Vector3.Transform(new Vector3(0, 0, 0), m_parentVolume.getTr(TransformationRequestType.DontInvoke));
			Vector3 camtoparent = parentcenter - m_camData.m_EyePos;
			Vector3 camtoobj = parentcenter - objcenter;
			Vector3 objtocam = objcenter - parentcenter;
			camtoparent.Normalize();
			camtoobj.Normalize();
			objtocam.Normalize();

			float cosAngle = Vector3.Dot(camtoobj, camtoparent);
			float angleleft = (float)Math.Acos(Math.Min(Math.Max(cosAngle, -1), 1));

			float invdist = (cosAngle + 1) * 0.5f;
			if(invdist < 0.001) invdist = 0.001f;
			return (float)Math.Pow(invdist, m_hypParam.Power);
		}

		private float CalcZoom(ref Matrix p_shift)
		{
			Vector3 meshpos = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
			Vector3 mainpos = Vector3.Transform(new Vector3(0, 0, 0), m_mainSphere.getTr(TransformationRequestType.DontInvoke));
			Vector3 camdir = m_camData.m_EyePos - m_camData.m_TargetPos;
			camdir.Normalize();
			Vector3 v1 = new Vector3(0, 0, 0);
			Vector3 v2 = new Vector3(0, 0, 1);
			Vector3 vm1 = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
			Vector3 vm2 = Vector3.Transform(v1, m_storedTr);
			Vector3 m1tocam = vm2 - m_camData.m_EyePos;
			float camsidedist = Vector3.Dot(m1tocam, camdir);
			Vector3 vm1tocam = camdir * camsidedist;
			Vector3 vm1toprojm1tocam = m1tocam - vm1tocam;
			float dist = vm1toprojm1tocam.Length();
			vm1toprojm1tocam.Normalize();
			m1tocam.Normalize();
			Vector3 shift = (vm1toprojm1tocam) * (0.4f * ShiftFunction(dist, m_radius, 1));
			float fangle = Vector3.Dot(m1tocam, -camdir);
			// Zoom falls linearly from 3 on the view axis to 0 at distance 1000 before
			// Power/divider scales it; at 500 with Power equal to the divider it is 1.5, and
			// values below 1 become 1.
			float zoom = 3 * (1000 - dist) / 1000;
			zoom *= m_hypParam.Power / m_divider;
			if(zoom < 1) zoom = 1;

			shift = m_det / 100 * zoom * zoom * shift;

			p_shift = Matrix.CreateTranslation(shift);
			return zoom;
		}

		private CameraForceFieldData m_camData;
		private Matrix m_shift = new Matrix();
		private float m_det = 1;
		private PhysicsVolume m_parentVolume;
		private PhysicsVolume m_mainSphere;
		private Matrix m_storedTr;
		private int m_iNumAll;
		private float m_radius;
		private HyperbolicParam m_hypParam;
		private float m_divider;
	}

	public class ActiveFolderContainer
	{
		public ActiveFolderContainer(PhysicsVolume p_activeFolder)
		{
			m_prevActiveFolder = m_activeFolder = p_activeFolder;
		}

		public PhysicsVolume ActiveFolder
		{
			get {return m_activeFolder;}
			// Assigning the same volume twice leaves both slots equal.
			set 
			{
				m_prevActiveFolder = m_activeFolder;
				m_activeFolder = value;
			}
		}
		
		public PhysicsVolume PrevActiveFolder
		{
			get {return m_prevActiveFolder;}
		}

		private PhysicsVolume m_activeFolder;
		private PhysicsVolume m_prevActiveFolder;
	}

	public class HyperbolicShiftedLink: TransformationLink
	{
		public HyperbolicShiftedLink(ITransformationLink p_nextLink, CameraForceFieldData p_camData, PhysicsVolume p_parentVolume, PhysicsVolume p_mainSphere, float p_radius, HyperbolicParam p_hypParam, ActiveFolderContainer p_activeFolder, float p_divider) : base(p_nextLink)
		{
			m_camData = p_camData;
			m_parentVolume = p_parentVolume;
			m_mainSphere = p_mainSphere;
			m_radius = p_radius;
			m_hypParam = p_hypParam;
			m_divider = p_divider;
			m_activeFolder = p_activeFolder;
		}

		/// <summary>
		/// Caches the positions and directions that RelativeSphereSize and CalcZoom read, so it
		/// must run after m_storedTr is set and before both of them.
		/// </summary>
		private void PreCalc()
		{
			m_meshPos = Vector3.Transform(new Vector3(0, 0, 0), m_storedTr);
			m_CurrRad = (float)Math.Pow(m_storedTr.Determinant(), (double)1/3);
			m_parentpos = Vector3.Transform(new Vector3(0, 0, 0), m_parentVolume.getTr(TransformationRequestType.DontInvoke));
			m_camtoCenter = m_parentpos - m_camData.m_EyePos;
			m_meshToCenter = m_parentpos - m_meshPos;
			m_centerToMesh = m_meshPos - m_parentpos;
			m_camtoCenter.Normalize();
			m_meshToCenter.Normalize();
			m_centerToMesh.Normalize();
			m_mainPos = Vector3.Transform(new Vector3(0, 0, 0), m_mainSphere.getTr(TransformationRequestType.DontInvoke));
			m_camDir = m_camData.m_EyePos - m_camData.m_TargetPos;
			m_camDir.Normalize();
		}

		private float ShiftFunction(float p_dist, float p_radius, float p_scale)
		{
			if(p_dist > 2 * p_radius) 
				return 0;
			if(p_dist > p_radius) 
				return 2 * p_radius - p_dist;
			return p_dist;
		}

		public override Matrix getTr(TransformationRequestType p_request)
		{
			m_storedTr = m_nextLink.getTr(p_request);
			if(p_request == TransformationRequestType.NoHyperBolic)
				return m_storedTr;

			// While another folder is active, the last scale and shift are reused on the fresh
			// chain matrix. Until a first computation both are all-zero default matrices, hence
			// the m_bFirst return of the plain matrix.
			if (m_activeFolder.ActiveFolder != m_parentVolume && p_request != TransformationRequestType.Reset)
			{
				if(m_bFirst)
				{
					return m_storedTr;
				}

				return m_scale * m_storedTr * m_shift;
			}

			PreCalc();
			float frac = RelativeSphereSize();
			float fshift = 1;
			fshift = CalcZoom(ref m_shift);

			if(frac < 0) frac = 0;
			if(frac > 1) frac = 1;
			if(fshift < 1) fshift = 1;

			m_bFirst = false;
			// The scale is frac times zoom, not interpolated from 1: frac 0.42 and zoom 4 give
			// 1.68, and a frac near 0 shrinks the mesh towards nothing.
			m_scale = Matrix.CreateScale(frac * fshift);
			return m_scale * m_storedTr * m_shift;
		}

		/// <summary>
		/// The exponent Power/4 softens the falloff: a cosine of 0 gives 0.5^1.25 ≈ 0.42 with the
		/// default Power.
		/// </summary>
		private float RelativeSphereSize()
		{
			float cosAngle = Vector3.Dot(m_meshToCenter, m_camtoCenter);
			float angleleft = (float)Math.Acos(Math.Min(Math.Max(cosAngle, -1), 1));

			float invdist = (cosAngle + 1) * 0.5f;
			if(invdist < 0.001) invdist = 0.001f;
			return (float)Math.Pow(invdist, (double)m_hypParam.Power/4);
		}

		private float rinc(float p_dist, float p_width, float p_height)
		{
			if(p_dist > p_width) return 0;
			return ((p_width - p_dist) / p_width) * p_height;
		}

		/// <summary>
		/// Integral of a ramp falling from p_height at 0 to 0 at p_width + p_rad, constant beyond
		/// where the two branches meet; width 5, height 1 and radius 0.1 give 1.608 at distance 2
		/// and 2.55 from 5.1 on.
		/// </summary>
		private float rintshiftside(float p_dist, float p_width, float p_height, float p_rad)
		{
			if(p_dist > p_width + p_rad) return 0.5f * p_height * (p_width + p_rad);
			return 0.5f * p_height * p_dist * (2 - p_dist / (p_rad + p_width));
		}

		private float CalcZoom(ref Matrix p_shift)
		{
			Vector3 m1 = m_meshPos - m_camData.m_EyePos;
			float cam1dist = Vector3.Dot(m1, m_camDir);
			Vector3 projm1 = m_camDir * cam1dist;
			Vector3 proj = m1 - projm1;
			float dist = proj.Length();
			if(dist > 0) proj.Normalize(); // a mesh on the view axis is not shifted
			m1.Normalize();

			// The double cross product keeps the part of proj perpendicular to m_meshToCenter; if
			// that part vanishes, proj itself is used.
			m_tangent = Vector3.Cross(proj, m_meshToCenter);
			m_tangent = Vector3.Cross(m_meshToCenter, m_tangent);
			if(m_tangent.Length() < 0.0001)
				m_tangent = proj;
			else m_tangent.Normalize();

			//Fish eye effect
			Vector3 shift = (proj) * (0.4f * ShiftFunction(dist, m_radius, 1));
			float fangle = Vector3.Dot(m1, -m_camDir);
			float zoom = 3 * (1000 - dist) / 1000;

			// Distance is measured in mesh scales via 3 * dist / m_CurrRad: zoom is 2 on the axis
			// and 1 from scaled distance 5 on; with Power equal to the divider the next line
			// doubles it.
			zoom = 1 + rinc(3 * dist / m_CurrRad, 5, 1);
			zoom *= m_hypParam.Power / m_divider * 2;

			shift = m_CurrRad / 100 * zoom * zoom * shift;

			//Zoom effect
			shift = (proj) * rintshiftside(3 * dist / m_CurrRad, 5, 1, 0.1f) * m_CurrRad / 2 * m_hypParam.Power / m_divider * 2;

			// The final shift points away from the axis, with length rintshiftside of the scaled
			// distance times half the mesh scale times 2 * Power / divider, e.g. 1.608 * 5 * 2 ≈
			// 16.1 for scaled distance 2, scale 10 and Power equal to the divider.
			// PreviewPlacementOffset / 50 then scales it, so the default 50 leaves it unchanged
			// and 0 removes it.
			p_shift = Matrix.CreateTranslation(shift * (float)TransformationLink.PreviewPlacementOffset / 50);
			return zoom;
		}

		//Transformations to get the desired results
		private Vector3 m_meshPos;
		private Vector3 m_camtoCenter;
		private Vector3 m_meshToCenter;
		private Vector3 m_centerToMesh;
		private Vector3 m_parentpos;
		private Vector3 m_mainPos;
		private Vector3 m_camDir;
		private Vector3 m_tangent;
		private float m_CurrRad;

		private CameraForceFieldData m_camData;
		private Matrix m_shift = new Matrix();
		private Matrix m_scale;
		private PhysicsVolume m_parentVolume;
		private PhysicsVolume m_mainSphere;
		private Matrix m_storedTr;
		private float m_radius;
		private HyperbolicParam m_hypParam;
		private float m_divider;
		private ActiveFolderContainer m_activeFolder;
		private bool m_bFirst = true;
	}
}
