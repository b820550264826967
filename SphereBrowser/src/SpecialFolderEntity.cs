/*
 * A depth-1 folder entity that parses itself lazily. The first time it becomes displayed, it
 * queues a DirParseTask and marks parsing as begun. Its unselected color depends on the folder's
 * name.
 */
using PhysicsManagement;
using Microsoft.Xna.Framework;
using XnaSM;

namespace SphereBrowser
{
    class SpecialFolderEntity : DirEntity
    {
        public SpecialFolderEntity(Entity p_parent, string p_url)
            : base(p_parent, p_url, 1, true)
        {
        }

        public override void LodChanged(LOD p_lod, ISceneManager p_sceneManager)
        {
            // The flag is captured before StandardLODChange updates it, so only the change from
            // not displayed to displayed triggers a parse.
            bool bWasDisplayed = m_bWasDisplayed;
            StandardLODChange(p_lod, p_sceneManager);

            if(bWasDisplayed == false && m_bWasDisplayed)
            {
                EntityManager.TaskManagerPool.AddTask(
                    new DirParseTask(this, EntityManager.MainEntity, false, EntityManager.CameraForceFieldData));
                ParsingBegan = true;
            }

        }

        private Color GetDiffuseColor(bool p_isSelected)
        {
            Color color;
            if (p_isSelected)
                color = new Color(255, 255, 255);
            else
            {
                // An exact, case-sensitive match on Name. Any other name gets pure red.
                switch (this.Name)
                {
                    case "Favorites":  
                        color = new Color(190, 143, 197);
                        break;
                    case "Documents":
                        color = new Color(255, 100, 100);
                        break;
                    default:
                        color = new Color(255, 0, 0);
                        break;
                }
            }

            return color;
        }

        internal override WWEffectParam GetPreferredEffectParam(double p_factor)
        {
            Color diffuse = GetCurrentDiffuseColor(GetDiffuseColor(true), GetDiffuseColor(false), m_isSelected, p_factor);

            NormalMapEffect mtrl = m_EntityManager.SceneManager.GetWWEffect(typeof(NormalMapEffect)) as NormalMapEffect;
            NormalMapEffectParam eMaterial = mtrl.GetEffectParam(diffuse, m_opacity);
            return eMaterial;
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
