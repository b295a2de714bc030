// Stand-in for Telerik r.a.d.window's RadWindowBase (commercial, not to be had): the members
// RadWindowManager (017) and Master.aspx.cs (016) use, kept in ViewState like the manager's own.
using System;
using System.Web.UI.WebControls;
using Telerik.RadWindowUtils;

namespace Telerik.WebControls
{
	public enum WindowBehaviorFlags
	{
		None = 0, Resize = 1, Minimize = 2, Close = 4, Pin = 8, Maximize = 16, Move = 32, Reload = 64,
		Default = 127
	}

	public enum WindowMinimizeMode
	{
		SameLocation = 1, MinimizeZone = 2, Default = 1
	}

	public abstract class RadWindowBase : RadSkinnableControl
	{
		public const string WINDOW_MANAGER_RESOURCE_NAME = "RadWindowManager.html";
		public const string WINDOW_MANAGER_INITIALIZE_RESOURCE_NAME = "RadWindowManagerInit.js";

		public RadWindowBase()
		{
		}

		protected object GetValueFromViewState(string key, object defaultValue)
		{
			object value = ViewState[key];
			return value == null ? defaultValue : value;
		}

		/// <summary>
		/// Manifest name of a resource embedded beside this class (see BackEnd.csproj).
		/// </summary>
		protected string GetResourcePath(string name)
		{
			return "Telerik.WebControls.Resources." + name;
		}

		public string ClientCallBackFunction { get { return (string)GetValueFromViewState("ClientCallBackFunction", ""); } set { ViewState["ClientCallBackFunction"] = value; } }
		public string OnClientShow { get { return (string)GetValueFromViewState("OnClientShow", ""); } set { ViewState["OnClientShow"] = value; } }
		public string OnClientClose { get { return (string)GetValueFromViewState("OnClientClose", ""); } set { ViewState["OnClientClose"] = value; } }
		public string OnClientPageLoad { get { return (string)GetValueFromViewState("OnClientPageLoad", ""); } set { ViewState["OnClientPageLoad"] = value; } }
		public string Title { get { return (string)GetValueFromViewState("Title", ""); } set { ViewState["Title"] = value; } }
		public string MinimizeZoneId { get { return (string)GetValueFromViewState("MinimizeZoneId", ""); } set { ViewState["MinimizeZoneId"] = value; } }
		public string OffsetElementId { get { return (string)GetValueFromViewState("OffsetElementId", ""); } set { ViewState["OffsetElementId"] = value; } }
		public string OpenerElementId { get { return (string)GetValueFromViewState("OpenerElementId", ""); } set { ViewState["OpenerElementId"] = value; } }
		public string IconUrl { get { return (string)GetValueFromViewState("IconUrl", ""); } set { ViewState["IconUrl"] = value; } }
		public string MinimizeIconUrl { get { return (string)GetValueFromViewState("MinimizeIconUrl", ""); } set { ViewState["MinimizeIconUrl"] = value; } }

		public string GetIconUrl()
		{
			return ResolveAbsoluteUrl(IconUrl);
		}

		public string GetMinimizeIconUrl()
		{
			return ResolveAbsoluteUrl(MinimizeIconUrl);
		}

		public Unit Left { get { return (Unit)GetValueFromViewState("Left", Unit.Empty); } set { ViewState["Left"] = value; } }
		public Unit Top { get { return (Unit)GetValueFromViewState("Top", Unit.Empty); } set { ViewState["Top"] = value; } }

		public WindowBehaviorFlags InitialBehavior { get { return (WindowBehaviorFlags)GetValueFromViewState("InitialBehavior", WindowBehaviorFlags.None); } set { ViewState["InitialBehavior"] = value; } }
		public WindowBehaviorFlags Behavior { get { return (WindowBehaviorFlags)GetValueFromViewState("Behavior", WindowBehaviorFlags.Default); } set { ViewState["Behavior"] = value; } }
		public WindowMinimizeMode MinimizeMode { get { return (WindowMinimizeMode)GetValueFromViewState("MinimizeMode", WindowMinimizeMode.Default); } set { ViewState["MinimizeMode"] = value; } }

		public bool Modal { get { return (bool)GetValueFromViewState("Modal", false); } set { ViewState["Modal"] = value; } }
		public bool VisibleStatusbar { get { return (bool)GetValueFromViewState("VisibleStatusbar", true); } set { ViewState["VisibleStatusbar"] = value; } }
		public bool VisibleTitlebar { get { return (bool)GetValueFromViewState("VisibleTitlebar", true); } set { ViewState["VisibleTitlebar"] = value; } }
		public bool VisibleOnPageLoad { get { return (bool)GetValueFromViewState("VisibleOnPageLoad", false); } set { ViewState["VisibleOnPageLoad"] = value; } }
		public bool DestroyOnClose { get { return (bool)GetValueFromViewState("DestroyOnClose", false); } set { ViewState["DestroyOnClose"] = value; } }
		public bool ReloadOnShow { get { return (bool)GetValueFromViewState("ReloadOnShow", false); } set { ViewState["ReloadOnShow"] = value; } }
		public bool ShowContentDuringLoad { get { return (bool)GetValueFromViewState("ShowContentDuringLoad", true); } set { ViewState["ShowContentDuringLoad"] = value; } }
	}
}
