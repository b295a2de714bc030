using System;
using System.Collections;

namespace SelraNix.ML.CS
{
	/// <summary>
	/// A copy of one rule of the store: its values (name, value pairs, a name may repeat) and its users.
	/// It travels by value over remoting and is saved with ConfigurationService.Write.
	/// </summary>
	[Serializable]
	public partial class Rule : IRule
	{
		internal string m_path;
		internal ArrayList m_names = new ArrayList();
		internal ArrayList m_values = new ArrayList();
		internal ArrayList m_users = new ArrayList();

		public Rule(string path)
		{
			m_path = path;
		}

		public string Path
		{
			get { return m_path; }
		}

		public object GetValue(string name)
		{
			int i = IndexOf(name, 0);
			return i < 0 ? null : m_values[i];
		}

		public IRuleValueList GetValueEx(string name)
		{
			RuleValueList list = new RuleValueList();
			for(int i = IndexOf(name, 0); i >= 0; i = IndexOf(name, i + 1))
				list.m_values.Add(m_values[i]);
			return list;
		}

		public void SetValue(string name, object value)
		{
			for(int i = IndexOf(name, 0); i >= 0; i = IndexOf(name, i))
			{
				m_names.RemoveAt(i);
				m_values.RemoveAt(i);
			}
			m_names.Add(name);
			m_values.Add(value);
		}

		public IEnumUsers EnumUsers()
		{
			return new RuleUsers(m_users);
		}

		public void Close()
		{
		}

		private int IndexOf(string name, int start)
		{
			for(int i = start; i < m_names.Count; i++)
				if(String.Compare((string)m_names[i], name, true) == 0)
					return i;
			return -1;
		}
	}

	[Serializable]
	public partial class RuleValueList : IRuleValueList
	{
		internal ArrayList m_values = new ArrayList();

		public int Count
		{
			get { return m_values.Count; }
		}

		public object GetValue(string name, int index)
		{
			return m_values[index];
		}

		public void Close()
		{
		}
	}

	[Serializable]
	public class RuleUsers : IEnumUsers
	{
		private ArrayList m_users;
		private int m_pos = -1;

		public RuleUsers(ArrayList users)
		{
			m_users = users;
		}

		public void Reset()
		{
			m_pos = -1;
		}

		public bool MoveNext()
		{
			return ++m_pos < m_users.Count;
		}

		public string CurrentUser
		{
			get { return (string)m_users[m_pos]; }
		}
	}
}
