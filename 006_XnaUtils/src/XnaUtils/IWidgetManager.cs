namespace XnaUtils
{
    /// <summary>
    /// The host that loads the widgets, handed to each one at Init.
    /// </summary>
    public interface IWidgetManager
    {
    }
}
