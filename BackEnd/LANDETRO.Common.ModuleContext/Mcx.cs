/*
 * Module logging: McxImpl writes each message through Trace.WriteLine with the module name as its
 * category, so listeners can tell modules apart; errors and warnings differ from info messages
 * only by an "ERROR " or "WARNING " prefix on the text.
 */
using System.Diagnostics;

namespace LANDETRO.Common.ModuleContext
{
	public enum TRACERTYPE
	{
		TRACE_ON,
		TRACER_CUSTOM,
		TRACER_DBGVIEW
	}

	/// <summary>
	/// A module's context: its name and its log.
	/// </summary>
	public interface IMcx
	{
		void initContext();
		void initContext(TRACERTYPE tracerType);
		void logDebugInfo(string text);
		void logDebugError(string text);
		void logDebugWarning(string text);
	}

	/// <summary>
	/// Logs through Trace, with the module name as category.
	/// </summary>
	public class McxImpl : IMcx
	{
		private string m_moduleName;
		private TRACERTYPE m_tracerType = TRACERTYPE.TRACE_ON;

		/// <summary>
		/// The parameterless form logs under the category "Mcx".
		/// </summary>
		public McxImpl() : this("Mcx")
		{
		}

		public McxImpl(string moduleName)
		{
			m_moduleName = moduleName;
		}

		public void initContext()
		{
			initContext(TRACERTYPE.TRACE_ON);
		}

		public void initContext(TRACERTYPE tracerType)
		{
			m_tracerType = tracerType;
		}

		public void logDebugInfo(string text)
		{
			Trace.WriteLine(text, m_moduleName);
		}

		public void logDebugError(string text)
		{
			// E.g. logDebugError("disk full") in a module named "Store" writes the trace line
			// "Store: ERROR disk full".
			Trace.WriteLine("ERROR " + text, m_moduleName);
		}

		public void logDebugWarning(string text)
		{
			Trace.WriteLine("WARNING " + text, m_moduleName);
		}
	}
}
