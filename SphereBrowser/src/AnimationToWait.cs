/*
 * Bundles an entity with five animation settings into one object with public fields, so they can
 * be passed around and changed as a unit.
 */
namespace SphereBrowser
{
    class AnimationToWait
    {
        public Entity m_animEntity;
        public RotAnimType m_rotAnimType;
        public int m_time;
        public bool m_bDownWard;
        public bool m_bChangePower;
        public AnimWhichPart m_animWhichPart;

        /// <summary>
        /// Stores each argument as given, with no checks; a null p_animEntity stays null.
        /// </summary>
        public AnimationToWait(Entity p_animEntity, RotAnimType p_rotAnimType, int p_time,
            bool p_bDownWard, bool p_bChangePower,AnimWhichPart p_animWhichPart)
        {
            m_time = p_time;
            m_animEntity = p_animEntity;
            m_rotAnimType = p_rotAnimType;
            m_bDownWard = p_bDownWard;
            m_bChangePower = p_bChangePower;
            m_animWhichPart = p_animWhichPart;
        }
    }

}
