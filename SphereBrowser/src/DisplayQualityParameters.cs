/*
 * Holds one unchangeable set of display-quality numbers: a frame-rate cap, sleep intervals for the
 * entity manager and for four task speed categories, a preview resolution limit, and two angle
 * borders between levels of detail. The constructor fixes every value and read-only properties
 * expose them. TaskSleep maps a speed category to its matching sleep value.
 */
namespace SphereBrowser
{
    class DisplayQualityParameters
    {
        /// <summary>
        /// Arguments are stored as given, with no range checks. DisplayQualitySettings passes them
        /// by position, so its table columns must follow this parameter order.
        /// </summary>
        public DisplayQualityParameters(int p_MaxFPS, int p_EntityManSleep, int p_InstantTaskSleep, int p_MediumTaskSleep, int p_SlowTaskSleep, int p_SlowAndHangTaskSleep, int p_MaxPreviewResolution, float p_InvisibleCoarseBorder, float p_CoarseFineBorder)
        {
            m_MaxFPS = p_MaxFPS;
            m_EntityManSleep = p_EntityManSleep;
            m_InstantTaskSleep = p_InstantTaskSleep;
            m_MediumTaskSleep = p_MediumTaskSleep;
            m_SlowTaskSleep = p_SlowTaskSleep;
            m_SlowAndHangTaskSleep = p_SlowAndHangTaskSleep;

            m_MaxPreviewResolution = p_MaxPreviewResolution;
            
            m_InvisibleCoarseBorder = p_InvisibleCoarseBorder;
            m_CoarseFineBorder = p_CoarseFineBorder;
        }

        int m_MaxFPS;
        internal int MaxFPS { get { return m_MaxFPS; } }

        int m_EntityManSleep;
        internal int EntityManSleep { get { return m_EntityManSleep; } }

        int m_InstantTaskSleep;
        internal int InstantTaskSleep { get { return m_InstantTaskSleep; } }

        int m_MediumTaskSleep;
        internal int MediumTaskSleep { get { return m_MediumTaskSleep; } }

        int m_SlowTaskSleep;
        internal int SlowTaskSleep { get { return m_SlowTaskSleep; } }

        int m_SlowAndHangTaskSleep;
        internal int SlowAndHangTaskSleep { get { return m_SlowAndHangTaskSleep; } }

        int m_MaxPreviewResolution;
        internal int MaxPreviewResolution { get { return m_MaxPreviewResolution; } }
        
        float m_InvisibleCoarseBorder;
        internal float InvisibleCoarseBorder { get { return m_InvisibleCoarseBorder; } }

        float m_CoarseFineBorder;
        internal float CoarseFineBorder { get { return m_CoarseFineBorder; } }

        /// <summary>
        /// Picks the stored sleep for the category. Any value not listed, including an undefined
        /// enum value, yields 0. For example, Medium on the Medium preset returns 50.
        /// </summary>
        internal int TaskSleep(TaskSpeedCategory p_SpeedCat)
        {
            switch (p_SpeedCat)
            {
                case TaskSpeedCategory.Instant:
                    return m_InstantTaskSleep;

                case TaskSpeedCategory.Medium:
                    return m_MediumTaskSleep;

                case TaskSpeedCategory.Slow:
                    return m_SlowTaskSleep;

                case TaskSpeedCategory.SlowAndCanHang:
                    return m_SlowAndHangTaskSleep;

                default:
                    return 0;
            }
        }
    }
}
