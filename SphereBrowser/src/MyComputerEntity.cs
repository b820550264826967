/*
 * A depth-0 directory entity that loads its contents lazily. When a level-of-detail change first
 * makes it displayed, it queues a MyComputerParseTask. It also supplies a normal-map material,
 * with colors for the selected and unselected states, and a tooltip giving the child count.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaUtils;
using PhysicsManagement;
using XnaSM;
using XnaRM;

namespace SphereBrowser
{
    class MyComputerEntity : DirEntity
    {
        public MyComputerEntity(Entity p_parent, string p_url)
            : base(p_parent, p_url, 0, true)
        {
        }

        public override void LodChanged(LOD p_lod, ISceneManager p_sceneManager)
        {
            // The flag is captured before StandardLODChange updates it. The parse is queued each
            // time it turns from false to true.
            bool bWasDisplayed = m_bWasDisplayed;
            StandardLODChange(p_lod, p_sceneManager);

            if(bWasDisplayed == false && m_bWasDisplayed)
            {
                EntityManager.TaskManagerPool.AddTask(
                    new MyComputerParseTask(this, EntityManager.PickData, EntityManager.CameraForceFieldData));
            }

        }
        private Color GetDiffuseColor(bool p_isSelected)
        {
            Color color;
            if (p_isSelected)
                color = new Color(255, 255, 255);
            else
            {
                // The color values are truncated by the byte cast: 245 · 0.75 = 183.75 gives 183,
                // and 220 · 0.75 gives 165.
                float fDiff = 0.75f;
                color = new Color(
                    (byte)(245.0f * fDiff),
                    (byte)(245.0f * fDiff),
                    (byte)(220.0f * fDiff));
            }
            return color;
        }
        internal override WWEffectParam GetPreferredEffectParam(double p_factor)
        {
            // Both colors, the selection state and p_factor go to the base GetCurrentDiffuseColor;
            // its result and the current opacity select the material parameters.
            Color diffuse = GetCurrentDiffuseColor(GetDiffuseColor(true), GetDiffuseColor(false), m_isSelected, p_factor);

            NormalMapEffect mtrl = m_EntityManager.SceneManager.GetWWEffect(typeof(NormalMapEffect)) as NormalMapEffect;
            NormalMapEffectParam eMaterial = mtrl.GetEffectParam(diffuse, m_opacity);
            return eMaterial;
        }

        private DeliciousEntity m_DeliciousEntity = null;
        public DeliciousEntity DeliciousEntity
        {
            get { return m_DeliciousEntity; }
            set { m_DeliciousEntity = value; }
        }


        public override string ToolTipInfo
        {
            get
            {
                return "\nContains " + ChildrenCountTS + " Child(ren)";
            }
        }
    }
}
