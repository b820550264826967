/*
 * Pairs an Element with its ControlType and an unsigned index.
 */
namespace XnaUtils
{
	public struct ElementHolder
	{
		public ControlType ControlType;
		public uint ElementIndex;
		public Element Element;
	};
}
