/*
 * Holds a name, a type string and an access flag as plain settable properties; the class has no
 * logic of its own and checks no values.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;

namespace MSecUIMode
{
	public class UserObject
	{
		#region Variables
		private string name;
		private string type;
		private bool access;
		#endregion

		public UserObject()
		{
		}

		#region Properties
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Type
		{
			get { return type; }
			set { type = value; }
		}

		public bool Access
		{
			get { return access; }
			set { access = value; }
		}
		#endregion
	}
}
