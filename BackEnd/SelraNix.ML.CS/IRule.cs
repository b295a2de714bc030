using System;

namespace SelraNix.ML.CS
{
	/// <summary>
	/// One rule of the configuration database, read through ConfigurationService.Read.
	/// </summary>
	public interface IRule
	{
		object GetValue(string name);
		IRuleValueList GetValueEx(string name);
		void SetValue(string name, object value);
		IEnumUsers EnumUsers();
		void Close();
	}

	/// <summary>
	/// Every value a rule holds under one name (a multi-valued field such as LOCALDOMAIN).
	/// </summary>
	public interface IRuleValueList
	{
		int Count { get; }
		object GetValue(string name, int index);
		void Close();
	}

	/// <summary>
	/// The users a rule applies to.
	/// </summary>
	public interface IEnumUsers
	{
		void Reset();
		bool MoveNext();
		string CurrentUser { get; }
	}

	public class Constants
	{
		public enum ContSecDBValues
		{
			CONTSECDBVALUES_USN = 0
		}
	}
}
