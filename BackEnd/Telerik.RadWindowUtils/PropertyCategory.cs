/*
 * String constants used as property grid category names, so attributes across the controls share
 * the same spellings.
 */
using System;

namespace Telerik.RadWindowUtils
{
	public class PropertyCategory
	{
		public const string Appearance = "Appearance";
		public const string Behavior = "Behavior";
		public const string Data = "Data";
		public const string Layout = "Layout";
		public const string Misc = "Misc";
		public const string Licensing = "Licensing";
		public const string Effects = "Effects";

		/// <summary>
		/// Action and client-side event categories sit apart from the standard designer categories
		/// above.
		/// </summary>
		public const string Action = "Action";
		public const string ClientSideEvents = "Client-side events";
	}
}
