/*
 * Declares a contract with one read-write boolean property, UserBGColor.
 */
using System.Windows.Forms;

namespace Main
{
	public interface AxMyControl
	{
        bool UserBGColor { get; set; }
    }
}
