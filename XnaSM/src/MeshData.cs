/*
 * Groups a GeometryMesh with the WorldMatrix and InverseTransposedWorldMatrix values stored beside
 * it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;

namespace XnaSM {
	class MeshData {
		internal GeometryMesh   GeometryMesh;
		internal Matrix         WorldMatrix;
		internal Matrix         InverseTransposedWorldMatrix;
	}
}
