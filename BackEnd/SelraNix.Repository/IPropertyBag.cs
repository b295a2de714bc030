using System;
using System.Collections;

namespace SelraNix.Repository
{
	/// <summary>
	/// Named properties handed to and from the repository.
	/// </summary>
	public interface IPropertyBag
	{
		void Write(string propName, ref object val);
		void RemoteRead(string propName, ref object val, object errorLog, uint varType, object unkObj);
	}

	/// <summary>
	/// The property holder CreatePropertyHolder gives out: a bag of named values.
	/// </summary>
	public class PropertyHolder : IPropertyBag
	{
		private Hashtable props = new Hashtable();

		public void Write(string propName, ref object val)
		{
			props[propName] = val;
		}

		// a property never written throws, as an empty bag does for the repository's callers
		public void RemoteRead(string propName, ref object val, object errorLog, uint varType, object unkObj)
		{
			if (!props.Contains(propName))
				throw new ArgumentException("no property " + propName);
			val = props[propName];
		}
	}
}
