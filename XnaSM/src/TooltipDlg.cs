/*
 * Provides a tooltip dialog type whose Start and Finish methods perform no actions.
 */
using System.Drawing;

namespace XnaSM {
	public class TooltipDlg {

		public TooltipDlg() {
		}

		public void Finish() {
		}

		public void Start(string p_text, Point p_point, bool p_isDirectory) {
		}
	}
}
