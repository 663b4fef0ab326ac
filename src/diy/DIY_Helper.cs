/*
 * Static helper that scans an interface's component list and returns the entry of a requested
 * component kind.
 */
using System.Windows.Forms;

using CS.Device;

using CS.Base;
using CS.Base.RobotDesign;
using CS.Base.Param;

using CS.AI;
using CS.AI.BRASARELHelper;

using System.Timers;


namespace ZALVETIA.Rescue.Lib
{
	#region Helper

	public static class DIY_Helper
	{
		public static int id;
		/// <summary>
		/// Returns the first match in enumeration order, ignoring later duplicates; null when none
		/// match or the list is empty.
		/// </summary>
		public static RE_Component FindComponent(RE_Interface re_i,COMPONENT_ENUM com)
		{
			foreach (RE_Component comp in re_i.Components) 
			{
				if (comp.Component==com)
				return comp;
			}

			return null;
		}


	}

	#endregion
}
