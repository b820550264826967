/*
 * Text drawing styles, either no shadow or one of three shadow variants.
 */
namespace XnaUtils
{
	public enum DrawTextStyle
	{
		NoShadow,
		Shadow,
		ShadowYellow,
		SemiTransparentShadow
	};
}
