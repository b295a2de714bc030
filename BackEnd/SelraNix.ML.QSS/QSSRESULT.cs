namespace SelraNix.ML.QSS
{
	/// <summary>
	/// Outcome of every quarantine-store call. The parts name the same outcome differently, so
	/// those names are aliases of one value.
	/// </summary>
	public enum QSSRESULT
	{
		SUCCESS = 0,
		qssOK = SUCCESS,
		QSS_E_SUCCESS = SUCCESS,
		RESULT_SUCCESS = SUCCESS,
		SS_OK = SUCCESS,
		OK = SUCCESS,
		QSS_OK = SUCCESS,
		QSS_EXT_SUCCESS = SUCCESS,

		// the item is in the store
		RESULT_OK = 1,
		QSS_EXT_ITEM_INSTORE = RESULT_OK,

		// the item is not in the store
		RESULT_WARN = 2,
		QSS_EXT_FAILED_ITEM_REFER = RESULT_WARN,

		RESULT_MAINTENANCE = 3,
		SS_ERR_MAINTENANCE_INPROGRESS = RESULT_MAINTENANCE,
		QSS_EXT_WRITING = RESULT_MAINTENANCE,

		UNEXPECTED = -1,
		qssERROR = UNEXPECTED,
		RESULT_FAIL = UNEXPECTED,
		ERR_OPERATION_FAILED = UNEXPECTED,
		QSS_EXT_UNKNOWNERR = UNEXPECTED,

		SS_ERR_MAKEQUERY_FAILED = -2,
		QSS_E_INVALID_FILTER_ID = -3,
		QSS_EXT_NOTIMPLEMENTED = -4,
		QSS_EXT_FAILED_RESYNCH = -5,
		QSSRESULT_NO_INSERT_DUPLICATE = -6
	}
}
