/*
 * Selects one of five named dialog font faces and sizes.
 */
using XNAExtras;

namespace XnaUtils
{
    public enum DialogFont
    {
        Segoe_ui_10_normal,
        Segoe_ui_8_normal,
        Segoe_ui_12_normal,
        Segoe_ui_10_bold,
        Segoe_ui_14_normal
    }
}
