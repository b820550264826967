/*
 * Builds three fixed DisplayQualityParameters presets indexed by DisplayQualityLevel and keeps one
 * of them as the current selection, starting at High. SetQuality switches by swapping the
 * reference, so a caller that already read Current keeps the old preset object.
 */
namespace SphereBrowser
{
    class DisplayQualitySettings
    {
        DisplayQualityParameters[] m_settings;
        public DisplayQualitySettings()
        {
            // The level casts used as indexes must fall within 0 to 2, otherwise the assignment
            // throws IndexOutOfRangeException.
            m_settings = new DisplayQualityParameters[3];
            m_settings[(int)DisplayQualityLevel.High] =     new DisplayQualityParameters( 10000,  200,  10,  20,  20,  20, 1024,  1.0f,   5.0f);
            m_settings[(int)DisplayQualityLevel.Medium] =   new DisplayQualityParameters(    30,  333,  10,  50, 100, 200,  256,  1.5f,   7.0f);
            m_settings[(int)DisplayQualityLevel.Low] =      new DisplayQualityParameters(    15,  500,  10, 100, 200, 400,   64,  3.0f,   15.0f);

            m_CurrentQuality = m_settings[(int)DisplayQualityLevel.High];
        }

        DisplayQualityParameters m_CurrentQuality;
        internal DisplayQualityParameters Current { get { return m_CurrentQuality; } }

        internal void SetQuality(DisplayQualityLevel p_displayQuality)
        {
            {
                System.Diagnostics.Debug.Assert(
                    (p_displayQuality == DisplayQualityLevel.High) ||
                    (p_displayQuality == DisplayQualityLevel.Medium) ||
                    (p_displayQuality == DisplayQualityLevel.Low));
            }

            // Debug.Assert is compiled out of release builds, where an out-of-range level fails
            // here on the array index instead.
            m_CurrentQuality = m_settings[(int)p_displayQuality];
        }
    }
}
