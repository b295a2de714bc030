using System;
using System.Data;

namespace MEC.QAS
{
    /// <summary>
    /// A scan's threat report: one row per threat in table "threat", read from XML such as
    /// &lt;ThreatReport&gt;&lt;threat&gt;&lt;threatid&gt;..&lt;/threatid&gt;...&lt;/threat&gt;&lt;/ThreatReport&gt;.
    /// </summary>
    [Serializable]
    public class ThreatReport : DataSet
    {
        public ThreatReport()
        {
            DataSetName = "ThreatReport";
            DataTable t = Tables.Add("threat");
            t.Columns.Add("threatid", typeof(string));
            t.Columns.Add("partid", typeof(string));
            t.Columns.Add("threatpluginid", typeof(int));
            t.Columns.Add("threatparentpluginid", typeof(int));
            t.Columns.Add("threatpriority", typeof(int));
            t.Columns.Add("threatdetail", typeof(string));
            t.Columns.Add("threaterror", typeof(string));
            t.Columns.Add("threatinfringedruleid", typeof(string));
        }
    }
}
