using System.Collections;
using System.Data;

namespace SelraNix.ML.QSS.DAL.QuarItems
{
	/// <summary>
	/// Turns one filter condition into SQL for the items store.
	/// </summary>
	public interface IQssDal
	{
		QSSRESULT composeQuarFilterCondition(string strFilterField, FILTEROPERATORS FilterOperator, string FilterFieldValue, out string strCondition,
			ref ArrayList ParametersCollection, ref ArrayList JoinsCollection, ref ArrayList JoinTableNames);
	}

	/// <summary>
	/// What the items store lets its source-id plug-ins do.
	/// </summary>
	public interface IQssDalPluginsView
	{
		QSSRESULT getDataSetFromQuery(string strSelectQuery, out DataSet dataSet);
		QSSRESULT insertDSusingDA(DataSet ds, IDbDataAdapter dad);
	}

	/// <summary>
	/// A filter tree node as a query of the items store.
	/// </summary>
	public interface IQuarFilterImpl
	{
		QSSRESULT getExpressionQueryString(IQssDal dal, out string strExpression, ref ArrayList ParametersCollection, ref ArrayList JoinsCollection, ref ArrayList JoinTableNames);
		QSSRESULT getSortFieldsCollection(out QuarSortPropsCollection sortFields);
		QSSRESULT getFilterQueryString(IQssDal dal, out string strFilterQueryString, out IDbCommand iFilterCommand);
	}
}

namespace SelraNix.ML.QSS.DAL.QuarFilters
{
	/// <summary>
	/// The filters store.
	/// </summary>
	public interface IQssDalQuarFilters
	{
		QSSRESULT initDalQuarFilters(IDictionary dalProps);
		QSSRESULT uninitDalQuarFilters();
		QSSRESULT createFilterDef(out IQuarFilterDef filterDef);
		QSSRESULT createFilterDef(out IQuarFilterDef filterDef, string filterId);
		QSSRESULT createFilterDefForMEC(out IQuarFilterDef filterDef, string filterID);
		QSSRESULT loadFilterDef(string filterId, out IQuarFilterDef filterDef);
		QSSRESULT saveFilterDef(IQuarFilterDef filterDef);
		QSSRESULT purgeFilterDef(string filterId);
		QSSRESULT getFilterDefList(out Hashtable filterDefList);
		QSSRESULT getFilterDefListByMask(ulong mask, out Hashtable filterDefList);
		QSSRESULT getFilterIdList(out ArrayList filterIdList);
		QSSRESULT getFilterIdListByMask(ulong mask, out ArrayList filterIdList);
	}
}
