/*
 * Reads and writes Firebird rows that hold extra properties, threat matches and parts for mail
 * items. Every database call goes through the shared qssdalCore. The read method builds SQL text
 * and gets a DataSet back. Each insert method builds a fresh FbDataAdapter whose insert command
 * calls a stored procedure, binds its parameters to DataSet columns by name, and hands the DataSet
 * and adapter to insertDSusingDA. Only the item-properties insert edits its data first: it fixes
 * early timestamps and shortens the URL name on the first row. None of the shown code assigns a
 * connection to the commands it builds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.DAL.QuarItems;

namespace SelraNix.ML.QSS.DAL.FB.SrcId.Msec
{
	/// <summary>
	/// 特殊来源数据读取相关处理。
	/// </summary>
	class MsecPropsDALCore
	{

		/// <summary>
		/// Supplied once by the constructor and used by every public method; the shown code neither
		/// replaces it nor checks it for null.
		/// </summary>
		private IQssDalPluginsView qssdalCore;
		/// <summary>
		/// A null argument is stored as is, so the failure only shows up at the first query or
		/// insert.
		/// </summary>
		public MsecPropsDALCore(IQssDalPluginsView qssdalcore)
		{
			qssdalCore = qssdalcore;
		}

		/// <summary>获取邮件的特殊来源属性扩展信息。</summary>
		/// <param name="itemId">邮件Id。</param>
		/// <param name="ds">返回的Dataset</param>
		/// <returns>操作标识。</returns>
		public QSSRESULT getItemExtProps(string itemId, out DataSet ds)
		{
			// A null itemId becomes an empty literal, and each single quote is doubled so it stays
			// inside the SQL string, e.g. a'b becomes 'a''b'.
			string sql = "SELECT * FROM msecitemprops " +
						"WHERE itemid = '" + (itemId ?? string.Empty).Replace("'", "''") + "';";
			// Both the result code and the DataSet come straight from the core; nothing here
			// checks them.
			return qssdalCore.getDataSetFromQuery(sql, out ds);
		}

		/// <summary>
		/// 特殊来源属性信息插入DataAdapter
		/// </summary>
		private FbDataAdapter getInsertDataAdapterItemExtProps()
		{
			// A new command and adapter are built on every call, so no adapter state is shared
			// between inserts.
			FbCommand insertCommand = new FbCommand();
			FbDataAdapter da = new FbDataAdapter();

			/*存储过程插入扩展安全属性*/
			insertCommand.CommandType = System.Data.CommandType.StoredProcedure;
			// The command calls this stored procedure with the parameters below as its inputs.
			insertCommand.CommandText = "INSERTMSECITEMPROPS";
			// No connection is set on the command here.
			insertCommand.Connection = null;
			// The fourth argument is the source column: on insert, the adapter fills each
			// parameter from the row column with that name. Most string parameters also get the
			// UnicodeFss charset.
			FbParameter insaddrcc = new FbParameter("@itemaddrcc", FbDbType.Text, 80, "itemaddrcc");
			insaddrcc.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insaddrcc);
			FbParameter insaddrto = new FbParameter("@itemaddrto", FbDbType.Text, 80, "itemaddrto");
			insaddrto.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insaddrto);
			FbParameter insdatabasename = new FbParameter("@itemdatabasename", FbDbType.VarChar, 255, "itemdatabasename");
			insdatabasename.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insdatabasename);
			FbParameter insdisplaycc = new FbParameter("@itemdisplaycc", FbDbType.Text, 80, "itemdisplaycc");
			insdisplaycc.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insdisplaycc);
			FbParameter insdisplayto = new FbParameter("@itemdisplayto", FbDbType.Text, 80, "itemdisplayto");
			insdisplayto.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insdisplayto);
			FbParameter insfoldername = new FbParameter("@itemfoldername", FbDbType.VarChar, 2000, "itemfoldername");
			insfoldername.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insfoldername);
			// The two id parameters get no charset, unlike the other string parameters.
			insertCommand.Parameters.Add(new FbParameter("@itemid", FbDbType.VarChar, 255, "itemid"));
			insertCommand.Parameters.Add(new FbParameter("@itempropsid", FbDbType.VarChar, 255, "itempropsid"));
			FbParameter insmailboxname = new FbParameter("@itemmailboxname", FbDbType.VarChar, 255, "itemmailboxname");
			insmailboxname.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insmailboxname);
			FbParameter insreceiverAddrtype = new FbParameter("@itemreceivedbyaddrtype", FbDbType.VarChar, 50, "itemreceivedbyaddrtype");
			insreceiverAddrtype.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insreceiverAddrtype);
			FbParameter insreceiverAddr = new FbParameter("@itemreceivedbyemailaddress", FbDbType.VarChar, 255, "itemreceivedbyemailaddress");
			insreceiverAddr.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insreceiverAddr);
			FbParameter insreceiverName = new FbParameter("@itemreceivedbyname", FbDbType.VarChar, 255, "itemreceivedbyname");
			insreceiverName.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insreceiverName);
			// The integer and timestamp parameters pass 0 as their size.
			insertCommand.Parameters.Add(new FbParameter("@itemscanresult", FbDbType.Integer, 0, "itemscanresult"));
			insertCommand.Parameters.Add(new FbParameter("@itemscandirection", FbDbType.Integer, 0, "itemscandirection"));
			FbParameter inssenderAddrtype = new FbParameter("@itemsenderaddrtype", FbDbType.VarChar, 50, "itemsenderaddrtype");
			inssenderAddrtype.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(inssenderAddrtype);
			FbParameter inssenderAddr = new FbParameter("@itemsenderemailaddress", FbDbType.VarChar, 255, "itemsenderemailaddress");
			inssenderAddr.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(inssenderAddr);
			FbParameter inssenderName = new FbParameter("@itemsendername", FbDbType.VarChar, 255, "itemsendername");
			inssenderName.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(inssenderName);
			FbParameter insSentRepAddrtype = new FbParameter("@itemsentrepresentingaddrtype", FbDbType.VarChar, 50, "itemsentrepresentingaddrtype");
			insSentRepAddrtype.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insSentRepAddrtype);
			FbParameter insSentRepAddr = new FbParameter("@itemsentrepresentingemailaddres", FbDbType.VarChar, 255, "itemsentrepresentingemailaddres");
			insSentRepAddr.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insSentRepAddr);
			FbParameter insSentRepName = new FbParameter("@itemsentrepresentingname", FbDbType.VarChar, 255, "itemsentrepresentingname");
			insSentRepName.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insSentRepName);
			// These three timestamps come from the columns that insertItemExtProps rewrites when
			// their year is before 1900.
			insertCommand.Parameters.Add(new FbParameter("@itemsubmittime", FbDbType.TimeStamp, 0, "itemsubmittime"));
			insertCommand.Parameters.Add(new FbParameter("@itemsubmitdatepart", FbDbType.TimeStamp, 0, "itemsubmitdatepart"));
			insertCommand.Parameters.Add(new FbParameter("@itemsubmittimepart", FbDbType.TimeStamp, 0, "itemsubmittimepart"));
			FbParameter insurlname = new FbParameter("@itemurlname", FbDbType.VarChar, 2000, "itemurlname");
			insurlname.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insurlname);
			FbParameter inssenderorig = new FbParameter("@itemsenderorig", FbDbType.Text, 80, "itemsenderorig");
			inssenderorig.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(inssenderorig);
			FbParameter insrecipientorig = new FbParameter("@itemrecipientorig", FbDbType.Text, 80, "itemrecipientorig");
			insrecipientorig.Charset = FbCharset.UnicodeFss;
			insertCommand.Parameters.Add(insrecipientorig);

			// Only InsertCommand is set, so this adapter is built for inserts alone.
			da.InsertCommand = insertCommand;

			// Maps the source table named Table to msecitemprops, with every column mapped to the
			// same name.
			da.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] { new System.Data.Common.DataTableMapping(
                    "Table", "msecitemprops", new System.Data.Common.DataColumnMapping[] {
                    new System.Data.Common.DataColumnMapping("itemaddrcc", "itemaddrcc"),
                    new System.Data.Common.DataColumnMapping("itemaddrto", "itemaddrto"),
                    new System.Data.Common.DataColumnMapping("itemdatabasename", "itemdatabasename"),
                    new System.Data.Common.DataColumnMapping("itemdisplaycc", "itemdisplaycc"),
                    new System.Data.Common.DataColumnMapping("itemdisplayto", "itemdisplayto"),
                    new System.Data.Common.DataColumnMapping("itemfoldername", "itemfoldername"),
                    new System.Data.Common.DataColumnMapping("itemid", "itemid"),
                    new System.Data.Common.DataColumnMapping("itempropsid", "itempropsid"),
                    new System.Data.Common.DataColumnMapping("itemmailboxname", "itemmailboxname"),
                    new System.Data.Common.DataColumnMapping("itemreceivedbyaddrtype", "itemreceivedbyaddrtype"),
                    new System.Data.Common.DataColumnMapping("itemreceivedbyemailaddress", "itemreceivedbyemailaddress"),
                    new System.Data.Common.DataColumnMapping("itemreceivedbyname", "itemreceivedbyname"),
                    new System.Data.Common.DataColumnMapping("itemscanresult", "itemscanresult"),
                    new System.Data.Common.DataColumnMapping("itemscandirection", "itemscandirection"),
                    new System.Data.Common.DataColumnMapping("itemsenderaddrtype", "itemsenderaddrtype"),
                    new System.Data.Common.DataColumnMapping("itemsenderemailaddress", "itemsenderemailaddress"),
                    new System.Data.Common.DataColumnMapping("itemsendername", "itemsendername"),
                    new System.Data.Common.DataColumnMapping("itemsentrepresentingaddrtype", "itemsentrepresentingaddrtype"),
                    new System.Data.Common.DataColumnMapping("itemsentrepresentingemailaddres", "itemsentrepresentingemailaddres"),
                    new System.Data.Common.DataColumnMapping("itemsentrepresentingname", "itemsentrepresentingname"),
                    new System.Data.Common.DataColumnMapping("itemsubmittime", "itemsubmittime"),
                    new System.Data.Common.DataColumnMapping("itemsubmitdatepart", "itemsubmitdatepart"),
                    new System.Data.Common.DataColumnMapping("itemsubmittimepart", "itemsubmittimepart"),
                    new System.Data.Common.DataColumnMapping("itemurlname", "itemurlname"),
                    new System.Data.Common.DataColumnMapping("itemsenderorig", "itemsenderorig"),
                    new System.Data.Common.DataColumnMapping("itemrecipientorig", "itemrecipientorig")})});

			return da;
		}

		/// <summary>插入特殊来源属性扩展信息。</summary>
		/// <param name="ds">DataSet类型，处理后返回更新后的值。</param>
		/// <returns>操作标识。</returns>
		public QSSRESULT insertItemExtProps(DataSet ds)
		{
			// The DataSet needs at least one table with at least one row, or this indexer throws.
			// Only this first row gets the timestamp and length fixes; any other rows go to the
			// insert unchanged.
			DataRow dr = ds.Tables[0].Rows[0];
			object tempObjTime;

			// DBNull is skipped. Any other value is cast to DateTime, which throws if the column
			// holds another type.
			tempObjTime = dr["itemsubmittime"];
			if (tempObjTime != System.DBNull.Value)
			{
				DateTime temp = (DateTime)dr["itemsubmittime"];
				// A year before 1900 is swapped for today's date with the same hour, minute and
				// second; milliseconds are dropped. E.g. 0001-01-01 14:30:05 becomes today at
				// 14:30:05.
				if (temp.Year < 1900)
				{
					dr["itemsubmittime"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
										temp.Hour, temp.Minute, temp.Second);
				}
			}
			// The date-part column gets the same before-1900 rule.
			tempObjTime = dr["itemsubmitdatepart"];	
			if (tempObjTime != System.DBNull.Value)
			{
				DateTime temp = (DateTime)dr["itemsubmitdatepart"];
				if (temp.Year < 1900)
				{
					dr["itemsubmitdatepart"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
										 temp.Hour, temp.Minute, temp.Second);
				}
			}
			// The time-part column gets the same rule as well.
			tempObjTime = dr["itemsubmittimepart"];	
			if (tempObjTime != System.DBNull.Value)
			{
				DateTime temp = (DateTime)dr["itemsubmittimepart"];
				if (temp.Year < 1900)
				{
					dr["itemsubmittimepart"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
										  temp.Hour, temp.Minute, temp.Second);
				}
			}

			//截取超长字段元素值
			TrimAndInsert("itemurlname", 2000, dr);

			// The rows are inserted only after they have been changed above; the result code comes
			// straight from the core.
			return qssdalCore.insertDSusingDA(ds, getInsertDataAdapterItemExtProps());
		}

		/// <summary>
		/// 截取超长字段元素值
		/// </summary>
		private void TrimAndInsert(string fieldname, int maxlen, DataRow dr)
		{
			// The row is changed in place, so the caller's DataSet holds the shortened value
			// afterwards.
			object tempurl = dr[fieldname];
			// DBNull and null both leave the field as it is.
			if (tempurl == System.DBNull.Value) return;
			if (tempurl == null) return;
			// A direct cast, so the column must hold a string or this throws.
			string tempstr = (string)tempurl;
			// A string of maxlen or more characters is cut to maxlen - 1, so a stored value is
			// never longer than maxlen - 1. E.g. with 2000, 2000 or 2500 characters become 1999,
			// while 1999 characters stay as they are.
			if (tempstr.Length >= maxlen)
			{
				dr[fieldname] = tempstr.Substring(0, maxlen - 1);//截取前maxlen-1个元素
			}
		}

		/// <summary>特殊来源属性匹配信息插入DataAdapter</summary>
		private FbDataAdapter getInsertDataAdapterThreatsExtProps()
		{
			// Builds the threat-match adapter the same way as the item-properties one, with a
			// fresh command and adapter on each call.
			FbCommand insertCommand = new FbCommand();
			FbDataAdapter da = new FbDataAdapter();

			/*存储过程插入扩展安全属性*/
			insertCommand.CommandText = "INSERTMSECITEMTHREATS";
			insertCommand.CommandType = System.Data.CommandType.StoredProcedure;
			insertCommand.Connection = null;
			// Three VarChar(255) inputs with no charset set, each filled from the row column of
			// the same name.
			insertCommand.Parameters.Add(new FbParameter("@itemid", FbDbType.VarChar, 255, "itemid"));
			insertCommand.Parameters.Add(new FbParameter("@threatid", FbDbType.VarChar, 255, "threatid"));
			insertCommand.Parameters.Add(new FbParameter("@threatinfringedruleid", FbDbType.VarChar, 255, "threatinfringedruleid"));

			// Again only the insert command is set.
			da.InsertCommand = insertCommand;

			// Maps the source table Table to msecitemthreats, keeping the three column names.
			da.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] { new System.Data.Common.DataTableMapping("Table", "msecitemthreats",
				new System.Data.Common.DataColumnMapping[] {
                new System.Data.Common.DataColumnMapping("itemid", "itemid"),
                new System.Data.Common.DataColumnMapping("threatid", "threatid"),
                new System.Data.Common.DataColumnMapping("threatinfringedruleid", "threatinfringedruleid")})});
			// The caller gets a new adapter that nothing else holds.
			return da;
		}

		/// <summary>插入特殊来源属性匹配信息。</summary>
		/// <param name="ds">DataSet类型，处理后返回更新后的值。</param>
		/// <returns>操作标识。</returns>
		public QSSRESULT insertThreatExtProps(DataSet ds)
		{
			// Unlike insertItemExtProps, this passes the DataSet on with no row changes and no
			// trimming.
			return qssdalCore.insertDSusingDA(ds, getInsertDataAdapterThreatsExtProps());
		}

		/// <summary>特殊来源邮件组件属性信息插入DataAdapter</summary>
		private FbDataAdapter getInsertDataAdapterPartExtProps()
		{
			// Builds the parts adapter on the same pattern, again fresh on each call.
			FbCommand insertCommand = new FbCommand();
			FbDataAdapter da = new FbDataAdapter();

			/*存储过程插入扩展安全属性*/
			insertCommand.CommandType = System.Data.CommandType.StoredProcedure;
			insertCommand.CommandText = "INSERTMSECITEMPARTS";
			insertCommand.Connection = null;
			// The two id inputs are VarChar(255) and take no charset.
			insertCommand.Parameters.Add(new FbParameter("@itemid", FbDbType.VarChar, 255, "itemid"));
			insertCommand.Parameters.Add(new FbParameter("@partid", FbDbType.VarChar, 255, "partid"));
			// The rendering input is Binary with size 80, filled from the partrendering column.
			insertCommand.Parameters.Add(new FbParameter("@partrendering", FbDbType.Binary, 80, "partrendering"));

			// Only the insert command is set here too.
			da.InsertCommand = insertCommand;

			// Maps the source table Table to msecitemparts, keeping the three column names.
			da.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] { new System.Data.Common.DataTableMapping("Table", "msecitemparts",
				new System.Data.Common.DataColumnMapping[] {
                new System.Data.Common.DataColumnMapping("itemid", "itemid"),
                new System.Data.Common.DataColumnMapping("partid", "partid"),
                new System.Data.Common.DataColumnMapping("partrendering", "partrendering")})});

			// The caller gets a new adapter that nothing else holds.
			return da;
		}

		/// <summary>插入特殊来源邮件组件属性信息。</summary>
		/// <param name="ds">DataSet类型，处理后返回更新后的值。</param>
		/// <returns>操作标识。</returns>
		public QSSRESULT insertPartExtProps(DataSet ds)
		{
			// The DataSet goes to the core with no changes to its rows, as in
			// insertThreatExtProps.
			return qssdalCore.insertDSusingDA(ds, getInsertDataAdapterPartExtProps());
		}
	}
}
