/*
 * Builds an in-memory schema only: constructing the DataSet creates the quarfilterprops table with
 * twelve typed columns and no rows, so callers add the rows themselves.
 */
namespace SelraNix.ML.QSS.DAL.FB.QuarFilters
{
	/// <summary>
	/// Typed DataSet whose first table, quarfilterprops, holds one filter definition row.
	/// </summary>
	public class DataSetQuarFilterProps : System.Data.DataSet
	{
		public DataSetQuarFilterProps()
		{
			// This is the only table added, so it is also Tables[0], and its columns are looked up
			// by these exact names.
			System.Data.DataTable table = Tables.Add("quarfilterprops");
			table.Columns.Add("fltid", typeof(string));
			table.Columns.Add("fltdisplayname", typeof(string));
			// Flag columns are typed short while intervals and item counts are int, so any value
			// stored in a column must convert to that column's type.
			table.Columns.Add("fltsysflag", typeof(short));
			table.Columns.Add("fltautprgflag", typeof(short));
			table.Columns.Add("fltautprginterval", typeof(int));
			table.Columns.Add("fltrssflag", typeof(short));
			table.Columns.Add("fltrssupdateinterval", typeof(int));
			table.Columns.Add("fltrssmaxitems", typeof(int));
			table.Columns.Add("fltrssprivguidflag", typeof(short));
			table.Columns.Add("fltrssprivguid", typeof(string));
			table.Columns.Add("fltdefstring", typeof(string));
			table.Columns.Add("fltspamdefstring", typeof(string));
		}
	}
}
