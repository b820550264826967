/*
 * Chooses whether a list box uses single or multiple selection.
 */
namespace XnaUtils
{
    public enum ListBoxStyle
    {
        SingleSelection,
        Multiselection,
    };
}
