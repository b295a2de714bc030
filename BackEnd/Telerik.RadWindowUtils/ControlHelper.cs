/*
 * Gives the control's name in lower case and, through ControlTitle, with its first letter
 * upper-cased; the upper-cased form is built on first read and cached.
 */
using System;
using System.Resources;
using System.Globalization;

namespace Telerik.RadWindowUtils
{
	internal class ControlHelper
	{
		/// <summary>
		/// Control Name all in lower case
		/// </summary>
		internal const string ControlName = "window";
		private static string _controlUpper = String.Empty;
		internal static string ControlTitle
		{
			get
			{
				if(_controlUpper == String.Empty)
				{
					// Upper-cases only the first character with the invariant culture, so "window"
					// becomes "W" + "indow" = "Window" on any server locale.
					_controlUpper = ControlName.Substring(0,1).ToUpper(CultureInfo.InvariantCulture) +
						ControlName.Substring(1);
				}
				return _controlUpper;
			}
		}
		private ControlHelper()
		{}
	}
}
