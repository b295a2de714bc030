/*
 * Holds one condition made of a field, an operator and a value, together with the sort list to use
 * with it, and is marked serializable. It builds no SQL itself: it passes the three parts to the
 * data layer's composeQuarFilterCondition and hands back what that call returns.
 */
using System;
using System.Collections;
using SelraNix.ML.QSS.DAL.QuarFilters;
using SelraNix.ML.QSS.DAL.QuarItems;

namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
	[Serializable]
	internal class QuarSimpleFilterImpl : QuarFilterImplBase
	{


		private string m_FilterField;
		private FILTEROPERATORS m_FilterOperator;
		private string m_FilterFieldValue;
		private QuarSortPropsCollection m_SortFields;
		public QuarSimpleFilterImpl(string			FilterField,
		                            FILTEROPERATORS FilterOperator,
		                            string			FilterFieldValue,
		                            QuarSortPropsCollection sortFields)
		{
			// string.Copy throws ArgumentNullException on null, so both the field and the value
			// must be non-null; the getters below also return copies rather than the stored
			// instances.
			m_FilterField = string.Copy(FilterField);
			m_FilterOperator = FilterOperator;
			m_FilterFieldValue = string.Copy(FilterFieldValue);
			m_SortFields = sortFields;
		}
		public string FilterField
		{
			get
			{
				return string.Copy(m_FilterField);
			}
		}

		public FILTEROPERATORS FilterOperator
		{
			get
			{
				return m_FilterOperator;
			}
		}

		public string FilterFieldValue 
		{
			get
			{
				return string.Copy(m_FilterFieldValue);
			}
		}



		/// <summary>
		/// With no data layer the expression is set to null and SS_ERR_MAKEQUERY_FAILED is
		/// returned; otherwise the callee's result is passed through, and the three collections go
		/// by reference for it to use.
		/// </summary>
		public override QSSRESULT getExpressionQueryString(IQssDal dal,out string strExpression,ref ArrayList ParametersCollection,ref ArrayList JoinsCollection,ref ArrayList JoinTableNames)
		{
			if (dal != null)
			{
				return dal.composeQuarFilterCondition(m_FilterField,m_FilterOperator,m_FilterFieldValue,out strExpression,ref ParametersCollection,ref JoinsCollection,ref JoinTableNames);
			}
			else
			{
				strExpression = null;
				return QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			}
		}


		public override QSSRESULT getSortFieldsCollection(out QuarSortPropsCollection sortFields)
		{
			// Hands back the stored collection itself, so changes made by the caller show up in
			// this filter.
			sortFields = m_SortFields;
			return QSSRESULT.SS_OK;
		}
	}

}
