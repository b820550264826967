/*
 * Geometry helpers for XNA: merging bounding spheres, intersecting a ray with a sphere, and
 * mapping between window pixels and world space. ViewToSpace unprojects a pixel through the
 * camera's matrices; SpaceToScreen projects through the device viewport, retrying with a failure
 * counter shared by all calls.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XnaUtils
{
  public class GeometryUtil
  {
    /// <summary>
    /// Returns an input sphere that already encloses the other; otherwise builds the smallest
    /// enclosing sphere along the line between the centers.
    /// </summary>
    public static BoundingSphere BoundingSphereUnion(BoundingSphere p_a, BoundingSphere p_b)
    {
      BoundingSphere bs;
      Vector3 diff = p_a.Center - p_b.Center;
      float diffLength = diff.Length();
      if ((diffLength + p_b.Radius <= p_a.Radius) == true) return p_a;
      if ((diffLength + p_a.Radius < p_b.Radius) == true) return p_b;

      System.Diagnostics.Debug.Assert(true, "Bodo! This code did not work and it smells. The bs.Radius does not contain diffLength");
      // Example: centers 0 and 4 on one axis, radii 2 and 1: offset 1, weights 2.5 and 1.5, center
      // 1.5, radius 3.5, spanning -2 to 5.
      float offset = diff.Length() - p_a.Radius - p_b.Radius;

      float weightSphereA = (offset + 2.0f * p_a.Radius) / 2.0f;
      float weightSphereB = (offset + 2.0f * p_b.Radius) / 2.0f;

      bs = new BoundingSphere();
      // The weight sum equals the center distance, so this avoids dividing by zero.
      if (Math.Abs(weightSphereA + weightSphereB) < 0.0001)
      {
        bs.Center = p_a.Center;
      }
      else
      {
        bs.Center = p_a.Center * (weightSphereA / (weightSphereA + weightSphereB)) + p_b.Center * (weightSphereB / (weightSphereA + weightSphereB));
      }

      bs.Radius = (2.0f * p_a.Radius + offset + 2.0f * p_b.Radius) / 2.0f;

      return bs;
    }

    #region Spot services


    // for sphere with ray
    public static bool CalculateSphereRayIntersect(Vector3 p_center, float p_radius, Vector3 p_rayStart, Vector3 p_rayDir, out Vector3 p_point)
    {
      BoundingSphere boundingSphere = new BoundingSphere(p_center, p_radius);

      // Normalizing makes the returned distance a world length along the ray.
      Vector3 rayDir = p_rayDir;
      rayDir.Normalize();
      Ray ray = new Ray(p_rayStart, rayDir);

      float? ret = ray.Intersects(boundingSphere);
      // A missing or non-positive distance counts as no hit; the point then falls back to the ray
      // start.
      if (ret != null && ret.Value > 0)
      {
        p_point = p_rayStart + Vector3.Multiply(rayDir, ret.Value);
        return true;
      }

      p_point = p_rayStart;
      return false;
    }

    #endregion
    #region Picking, 3D -> 2D services

    public static void ViewToSpace(int p_x, int p_y, System.Drawing.Size p_clientSize, Camera p_camera, out Vector3 p_near, out Vector3 p_far)
    {
      int width = p_clientSize.Width;
      int height = p_clientSize.Height;

      // Clamp so the pixel lies inside the client area.
      if (p_x < 0) p_x = 0;
      if (p_y < 0) p_y = 0;
      if (p_x > width) p_x = width;
      if (p_y > height) p_y = height;


      // Depths 0 and 1 unproject to the near and far points of the pick ray.
      Vector3 nearSource = new Vector3(p_x, p_y, 0);
      Vector3 farSource = new Vector3(p_x, p_y, 1);

      Viewport viewport = new Viewport();
      viewport.MinDepth = 0;
      viewport.MaxDepth = 1;
      viewport.Width = width;
      viewport.Height = height;
      viewport.X = 0;
      viewport.Y = 0;

      CameraData cameraData = new CameraData();
      p_camera.FillCameraDataTS(cameraData);

      Matrix worldMatrix = Matrix.Identity;
      p_near = viewport.Unproject(nearSource, cameraData.ProjectionMx, cameraData.ViewMx, worldMatrix);
      p_far = viewport.Unproject(farSource, cameraData.ProjectionMx, cameraData.ViewMx, worldMatrix);
    }
    static int m_try = 0;
    /// <summary>
    /// m_try counts consecutive failures across all calls, and success resets it. Each failure
    /// sleeps one second and recurses, so the fifth straight failure shows a message and exits.
    /// </summary>
    public static void SpaceToScreen(Vector3 p_position, CameraData p_cameraData, GraphicsDevice p_device, out Vector3 p_pos2d)
    {
      try
      {
        p_pos2d = p_device.Viewport.Project(p_position, p_cameraData.ProjectionMx, p_cameraData.ViewMx, Matrix.Identity);
        m_try = 0;
      }
      catch
      {
        if (m_try > 3)
        {
          System.Windows.Forms.MessageBox.Show("Microsoft Direct3D device is in a lost state!\nPress OK to exit.", "SphereBrowser", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
          System.Environment.Exit(-133);
        }
        m_try++;
        System.Threading.Thread.Sleep(1000);
        SpaceToScreen(p_position, p_cameraData, p_device, out p_pos2d);
      }
    }

    #endregion
  }
}
