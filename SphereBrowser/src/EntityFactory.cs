/*
 * Builds and caches the geometry that gives directory and file entities their on-screen shape,
 * then attaches it to each entity as an effect mesh for a given level of detail. Directories get a
 * unit sphere whose tessellation depends on the LOD, and files get a fixed-size rectangle. Both
 * caches are keyed by shape parameters, so entities with the same parameters share one mesh
 * instance.
 */
namespace SphereBrowser
{
   using XnaRM=XnaRM;
   using XnaSM=XnaSM;
   using XnaUtils;
   using Microsoft.Xna.Framework;
   using Microsoft.Xna.Framework.Graphics;
	/// <summary>
	///   creates the meshes for folder and file entities
	/// </summary>
   class EntityFactory
   {
      //functional---------------------------------
      private GraphicsDevice m_device;
      private XnaSM.ISceneManager m_sceneManager;
      /// <summary>
      /// Sphere meshes are cached by radius and fineness; the mesh itself is built from the
      /// fineness alone, so the radius only separates cache entries.
      /// </summary>
      private XnaUtils.SphereMeshCache m_sphereCache=new XnaUtils.SphereMeshCache();
      private XnaUtils.RectMeshCache m_rectCache=new XnaUtils.RectMeshCache();
      private float m_width = 0.75f, /*= rect's x*/
                    m_height = 1.0f;

      public EntityFactory(GraphicsDevice p_device, XnaSM.ISceneManager p_sceneManager)
      {
        m_device=p_device;
        m_sceneManager=p_sceneManager;
      }

      public GeometryMesh GetRect(float p_w, float p_h)
      {
        // Cache lookup first, so a rectangle of a given width and height is only built once and
        // then shared.
        GeometryMesh mesh = m_rectCache.FindMesh(p_w, p_h);
        if(mesh == null)
        {
          mesh = GeometryMesh.CreatePage(((XnaRM.RenderingManagerXna)Main.Controller.g_renderingManager).Device,
            p_w, p_h);
          m_rectCache.StoreMesh(p_w, p_h, mesh);
          System.Diagnostics.Debug.Assert(mesh != null);
        }
        return mesh;
      }

      private GeometryMesh GetSphere(float p_radius, int p_fineness)
      {
        GeometryMesh mesh = m_sphereCache.FindMesh(p_radius, p_fineness);
        if(mesh == null)
        {
          mesh = GeometryMesh.CreateSphereWithBinormalData2(((XnaRM.RenderingManagerXna)Main.Controller.g_renderingManager).Device,
            p_fineness,
            p_fineness);
          m_sphereCache.StoreMesh(p_radius, p_fineness, mesh);
        }
        return mesh;
      }

      public void AddDirMeshTS(DirEntity p_entity, LOD p_lod)
      {
        if (LODHelper.IsInvisible(p_lod)) return;
        // Fine LOD uses 30 segments in both directions and any other visible LOD uses 6; invisible
        // LODs never get a mesh.
        GeometryMesh mesh = GetSphere(1, p_lod==LOD.Fine?30:6);
        XnaSM.WWEffectParam pref = p_entity.GetPreferredEffectParam(1.0);

          XnaSM.EffectMesh meshEffect = new XnaSM.EffectMesh(mesh, p_entity.Tr,
            p_entity.URL, pref);
          // The entity's writer lock keeps other threads reading the entity from seeing the mesh
          // swap half done.
          using (p_entity.WriterLock)
          {
            p_entity.SetEffectMesh(p_lod, meshEffect);
          }
      }

      public void AddFileMeshTS(FileEntity p_entity, LOD p_lod, bool p_bBillBoard)
      {
        if (LODHelper.IsInvisible(p_lod)) return;
        // Every file entity shares one 0.75 by 1.0 rectangle mesh.
        GeometryMesh mesh = GetRect(m_width, m_height);

        XnaSM.WWEffectParam pref = p_entity.GetPreferredEffectParam(1.0);

          XnaSM.EffectMesh meshEffect = new XnaSM.EffectMesh(mesh, p_entity.Tr,
            p_entity.URL, pref);
          using (p_entity.WriterLock)
          {
            p_entity.SetEffectMesh(p_lod, meshEffect);
          }
      }

   }
}
