/*
 * What the host hands to a widget's Init: the widget manager that loaded it.
 */
namespace XnaUtils
{
    public interface IWidgetManager
    {
    }
}
