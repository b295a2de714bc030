namespace SelraNix.ML.QSS.DAL.FB.QuarFilters
{
	/// <summary>
	/// Declares no members, so instances carry no data or behavior.
	/// </summary>
	public class DataSetQuarFilterProps
	{}
}
