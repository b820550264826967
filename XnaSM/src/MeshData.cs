/*
 * Groups a GeometryMesh with the WordMatrix and InverseTransposedWordMatrix values stored beside
 * it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;

namespace XnaSM {
	class MeshData {
		internal GeometryMesh   GeometryMesh;
		internal Matrix         WordMatrix;
		internal Matrix         InverseTransposedWordMatrix;
	}
}
