using System;
using System.Collections;

namespace LANDETRO.Common.AutoUpdate.Base
{
	/// <summary>
	/// A plug-in of the auto-update service: Init once at load, DoWork once per cycle with the
	/// cycle's parameter table, Uninit at stop.
	/// </summary>
	public interface IAUPlugin
	{
		bool Init();
		void DoWork(Hashtable parm, IAUCoreContext aucore);
		void Uninit();
	}

	/// <summary>
	/// The service's side, told by a plug-in where an engine's update stands.
	/// </summary>
	public interface IAUCoreContext
	{
		void UpdateState(string engineId, UPDATESTATE state, object info);
	}
}
