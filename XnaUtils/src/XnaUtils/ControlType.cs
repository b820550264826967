/*
 * Kinds of dialog control, numbered 0 to 10 in declaration order.
 */
namespace XnaUtils
{
	public enum ControlType
	{
		StaticText,
		Button,
		CheckBox,
		RadioButton,
		ComboBox,
		Slider,
		ListBox,
		EditBox,
		Scrollbar,
		GroupBox,
        IconButton
	}
}
