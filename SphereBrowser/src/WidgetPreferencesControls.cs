/*
 * Numbers nine preference control commands in sequence, starting with Command_None.
 */
namespace SphereBrowser
{
    enum WidgetPreferencesControls
    {
        /// <summary>
        /// Numbering starts at 100 rather than zero and runs without gaps to
        /// Command_SoundEffect_Changed at 108.
        /// </summary>
        Command_None = 100,
        Command_Delicious_Login = 101,
        Command_Delicious_Password = 102,
        Command_Delicious_Delete = 103,
        Command_Taglists_And = 104,
        Command_Taglists_Or = 105,
        Command_Taglists_Changed = 106,
        Command_ShowSlider_Changed = 107,
        Command_SoundEffect_Changed = 108,
    }
}
