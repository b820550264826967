/*
 * Pairs an Entity with a task type name as a small value used to refer to a task; both fields are
 * set only by the constructor.
 */
namespace SphereBrowser
{
   using XM=XnaSM;
   using Microsoft.Xna.Framework;
   using Microsoft.Xna.Framework.Graphics;

	using XU=XnaUtils;
  /// <summary>
  /// Structure used to refer to tasks
  /// </summary>
   struct TaskID
   {
      private Entity m_entity;
      private string m_tasktype;

      public TaskID(Entity p_entity, string p_tasktype)
      {
         m_entity = p_entity;
         m_tasktype = p_tasktype;
      }

   }

}
