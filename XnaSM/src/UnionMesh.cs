/*
 * Keeps a set of meshes, each with its own world matrix, keyed by the Guid of the EffectMesh they
 * came from, and draws them all with one effect. AddMesh, RemoveMesh, SetWorldMatrix and
 * MultiplyWorldMatrices change the set under a writer lock, while Render and FaceCount walk it
 * under a reader lock, so a change from another thread waits for a draw in progress to finish.
 * Each entry keeps the inverse transpose of its world matrix beside the matrix, recomputed
 * whenever the matrix changes, and Render hands both to the WWEffect before drawing that mesh.
 */
using System;
using System.Collections.Generic;
using XnaUtils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNAExtras;
using Microsoft.Xna.Framework.Content;

namespace XnaSM
{
    class UnionMesh
    {
        SceneManager m_sceneManager;
        WWEffectParam m_effectParam;
        /// <summary>
        /// Keyed by EffectMesh.Guid, one entry per Guid, so adding a mesh with a Guid already
        /// present replaces its entry.
        /// </summary>
        Dictionary<string, MeshData> m_meshDatas = new Dictionary<string, MeshData>(400);
        /// <summary>
        /// Every acquire waits with no timeout (-1), and each is paired with a release in a finally
        /// block so an exception inside does not leave the lock held.
        /// </summary>
        System.Threading.ReaderWriterLock m_meshesRwLock = new System.Threading.ReaderWriterLock();

        internal UnionMesh(SceneManager p_sceneManager, WWEffectParam p_effectParam)
        {
            m_sceneManager = p_sceneManager;
            m_effectParam = p_effectParam;
        }

        internal int MeshCount
        {
            get
            {
                return m_meshDatas.Count;
            }
        }

        internal int FaceCount
        {
            get
            {
                int ret = 0;

                this.m_meshesRwLock.AcquireReaderLock(-1);
                try
                {
                    foreach (KeyValuePair<string, MeshData> pair in m_meshDatas)
                    {
                        GeometryMesh mesh = pair.Value.GeometryMesh;
                        // Counts triangles as three indices each, e.g. 36 indices give 12.
                        ret += mesh.IndexBuffer.IndexCount / 3;
                    }
                }
                finally
                {
                    this.m_meshesRwLock.ReleaseReaderLock();
                }
                return ret;
            }
        }

        internal void Render(Effect p_effect, int p_nPass)
        {
            GraphicsDevice device = m_sceneManager.Device;
            this.m_meshesRwLock.AcquireReaderLock(-1);
            try
            {
                foreach (KeyValuePair<string, MeshData> pair in m_meshDatas)
                {
                    MeshData meshData = pair.Value;
                    m_effectParam.WWEffect.PreRenderSeparateMesh(meshData.WorldMatrix, meshData.InverseTransposedWorldMatrix);

                    GeometryMesh mesh = meshData.GeometryMesh;

                    // Each mesh is drawn once per pass, for the first p_nPass passes of the
                    // effect's current technique, which must have at least that many.
                    for (int nPass = 0; nPass < p_nPass; nPass++)
                    {
                        p_effect.CurrentTechnique.Passes[nPass].Apply();
                        device.SetVertexBuffer(mesh.VertexBuffer);
                        device.Indices = mesh.IndexBuffer;
                        device.DrawIndexedPrimitives(mesh.PrimitiveType, 0, 0, mesh.VertexCount, 0, mesh.FaceCount);
                    }
                }
            }
            finally
            {
                this.m_meshesRwLock.ReleaseReaderLock();
            }
        }

        internal void AddMesh(EffectMesh p_effectMesh)
        {
            this.m_meshesRwLock.AcquireWriterLock(-1);
            try
            {
                MeshData meshData = new MeshData();
                meshData.GeometryMesh = p_effectMesh.Mesh;
                meshData.WorldMatrix = p_effectMesh.WorldMx;
                // The inverse transpose of the world matrix is the one that transforms normals; it
                // is stored here so Render does not invert a matrix per mesh each frame.
                meshData.InverseTransposedWorldMatrix = Matrix.Invert(Matrix.Transpose(p_effectMesh.WorldMx));
                
                m_meshDatas[p_effectMesh.Guid] = meshData;
            }
            finally
            {
                this.m_meshesRwLock.ReleaseWriterLock();
            }
        }

        internal bool RemoveMesh(EffectMesh p_effectMesh)
        {
            bool ret = false;
            this.m_meshesRwLock.AcquireWriterLock(-1);
            try
            {
                ret = m_meshDatas.Remove(p_effectMesh.Guid);
            }
            finally
            {
                this.m_meshesRwLock.ReleaseWriterLock();
            }
            return ret;
            
        }

        internal void MultiplyWorldMatrices(Matrix p_matrix)
        {
            this.m_meshesRwLock.AcquireWriterLock(-1);
            try
            {
                foreach (KeyValuePair<string, MeshData> pair in m_meshDatas)
                {
                    // Assigning through pair.Value changes the stored entry because MeshData is a
                    // reference type; with a struct this line would not compile. With XNA's row
                    // vectors the product applies p_matrix after each mesh's own transform, e.g. a
                    // translation moves every mesh by the same offset in world space.
                    pair.Value.WorldMatrix = pair.Value.WorldMatrix * p_matrix;
                    pair.Value.InverseTransposedWorldMatrix = Matrix.Invert(Matrix.Transpose(pair.Value.WorldMatrix));
                }
            }
            finally
            {
                this.m_meshesRwLock.ReleaseWriterLock();
            }
        }

        internal bool SetWorldMatrix(EffectMesh p_effectMesh, Matrix p_matrix)
        {
            this.m_meshesRwLock.AcquireWriterLock(-1);
            try
            {
                MeshData meshData;

                if (!m_meshDatas.TryGetValue(p_effectMesh.Guid, out meshData))
                {
                    // An unknown Guid leaves everything unchanged, and the finally block still
                    // releases the lock.
                    return false;
                }

                // Debug builds check that the entry still holds the same geometry object as the
                // EffectMesh.
                System.Diagnostics.Debug.Assert((object)meshData.GeometryMesh == (object)p_effectMesh.Mesh);
                meshData.WorldMatrix = p_matrix;
                meshData.InverseTransposedWorldMatrix = Matrix.Invert(Matrix.Transpose(p_matrix));
            }
            finally
            {
                this.m_meshesRwLock.ReleaseWriterLock();
            }
            return true;
        }
    }
}
