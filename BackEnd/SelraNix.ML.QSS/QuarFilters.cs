/*
 * Defines the filter tree that the codec stores. A simple filter is one property, operator and
 * value. A complex filter joins an ordered list of child filters, simple or complex, under one
 * expression operator. Each kind keeps a sort-property collection that starts empty, and can write
 * its own encoding into a QuarFilterDef.
 */
using System;
using System.Collections;

namespace SelraNix.ML.QSS
{
	/// <summary>
	/// An empty marker: the codec tells nodes apart only by whether they also implement
	/// IQuarSimpleFilter or IQuarComplexFilter.
	/// </summary>
	public interface IQuarFilterBase
	{
	}

	public interface IQuarFilterSortProps
	{
		IEnumerator getSortProps();
	}

	public interface IQuarSimpleFilter : IQuarFilterBase
	{
		string FilterProp { get; }
		FILTEROPERATORS FilterOperator { get; }
		string FilterPropValue { get; }
	}

	public interface IQuarComplexFilter : IQuarFilterBase
	{
		EXPRESSIONOPERATORS ExpressionOperator { get; }
		IEnumerator getConditions();
	}

	/// <summary>
	/// One condition: property, operator, value.
	/// </summary>
	[Serializable]
	public class QuarSimpleFilter : IQuarSimpleFilter, IQuarFilterSortProps
	{
		private string m_FilterProp;
		private FILTEROPERATORS m_FilterOperator;
		private string m_FilterPropValue;
		private QuarSortPropsCollection m_SortProps = new QuarSortPropsCollection();

		public QuarSimpleFilter(string prop, FILTEROPERATORS op, string value)
		{
			m_FilterProp = prop;
			m_FilterOperator = op;
			m_FilterPropValue = value;
		}

		public string FilterProp { get { return m_FilterProp; } }
		public FILTEROPERATORS FilterOperator { get { return m_FilterOperator; } }
		public string FilterPropValue { get { return m_FilterPropValue; } }

		public IEnumerator getSortProps()
		{
			return m_SortProps.GetEnumerator();
		}

		public void SaveToFilterDef(QuarFilterDef filterDef)
		{
			filterDef.FilterDefString = QuarFilterCoDec.GetDefStringFromFilter(this);
		}
	}

	/// <summary>
	/// Conditions joined by one expression operator; no condition matches every item.
	/// </summary>
	[Serializable]
	public class QuarComplexFilter : IQuarComplexFilter, IQuarFilterSortProps
	{
		private EXPRESSIONOPERATORS m_ExpressionOperator;
		/// <summary>
		/// Conditions keep the order they were added in, which is the order the codec writes them
		/// and reads them back.
		/// </summary>
		private ArrayList m_Conditions = new ArrayList();
		private QuarSortPropsCollection m_SortProps = new QuarSortPropsCollection();

		public QuarComplexFilter(EXPRESSIONOPERATORS op)
		{
			m_ExpressionOperator = op;
		}

		public EXPRESSIONOPERATORS ExpressionOperator { get { return m_ExpressionOperator; } }

		public void addCondition(IQuarFilterBase condition)
		{
			m_Conditions.Add(condition);
		}

		public IEnumerator getConditions()
		{
			// The enumerator runs over the live list: adding a condition while it is in use makes
			// its next MoveNext throw.
			return m_Conditions.GetEnumerator();
		}

		public IEnumerator getSortProps()
		{
			return m_SortProps.GetEnumerator();
		}

		/// <summary>
		/// Encodes the whole tree rooted here, children included, and overwrites the definition's
		/// filter string.
		/// </summary>
		public void SaveToFilterDef(QuarFilterDef filterDef)
		{
			filterDef.FilterDefString = QuarFilterCoDec.GetDefStringFromFilter(this);
		}
	}

	[Serializable]
	public class QuarSortProp
	{
		private string m_SortProp;
		private SORTDIRECTION m_SortDirection;

		public QuarSortProp(string sortProp, SORTDIRECTION sortDirection)
		{
			m_SortProp = sortProp;
			m_SortDirection = sortDirection;
		}

		public string SortProp { get { return m_SortProp; } }
		public SORTDIRECTION SortDirection { get { return m_SortDirection; } }
	}

	[Serializable]
	public class QuarSortPropsCollection : CollectionBase
	{
		public void addSortProp(QuarSortProp sortProp)
		{
			List.Add(sortProp);
		}

		/// <summary>
		/// Items come back as object; an index outside 0 to Count minus one throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public object this[int index]
		{
			get { return List[index]; }
		}
	}
}
