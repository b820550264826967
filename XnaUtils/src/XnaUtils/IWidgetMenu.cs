/*
 * Adds menu entries whose command, enabled state and marked state all come from callbacks.
 */
namespace XnaUtils
{
    public interface IWidgetMenu
    {
        void Append(string p_text, int p_column, EmptyDelegate p_commandFunc, BoolDelegate p_isEnabledFunc, BoolDelegate p_isMarkedFunc);
    }
}
