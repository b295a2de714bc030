/*
 * Class-level attribute that stores one namespace string, passed in the constructor and read back
 * through ControlSpecifficNamespace.
 */
using System;
using System.Web;
using System.Web.UI;


namespace Telerik.WebControls.Ide.IntelliSense.RadWindow
{
	/// <summary>
	/// AllowMultiple is false, so a class can carry this attribute only once.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	internal class RadControlAutoIntelliSenseAttribute : Attribute
	{
		private string _ControlSpecifficNamespace = string.Empty;

		public RadControlAutoIntelliSenseAttribute(string intellisenseNamespace)
		{
			_ControlSpecifficNamespace = intellisenseNamespace;
		}

		public string ControlSpecifficNamespace
		{
			get { return _ControlSpecifficNamespace; }
		}
	}
}
