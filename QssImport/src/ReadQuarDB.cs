/*
 * Builds, in designer style, a Jet OLE DB connection plus select and insert commands and data
 * adapters for the quaritems and quaritemprops tables. Only the connection is public;
 * InitializeComponent wires everything else once.
 */
using System;
using System.ComponentModel;
using System.Data.OleDb;

namespace QssImport
{
	public class ReadQuarDB : System.ComponentModel.Component
	{
		private System.Data.OleDb.OleDbCommand oleDbSelectCommand1;
		private System.Data.OleDb.OleDbCommand oleDbInsertCommand1;
		public System.Data.OleDb.OleDbConnection connection;
		private System.Data.OleDb.OleDbDataAdapter quaritemsAdapter;
		private System.Data.OleDb.OleDbCommand oleDbSelectCommand2;
		private System.Data.OleDb.OleDbCommand oleDbInsertCommand2;
		private System.Data.OleDb.OleDbDataAdapter quaritempropsAdapter;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ReadQuarDB(System.ComponentModel.IContainer container)
		{
			// Registering with the container lets the container dispose this component.
			container.Add(this);
			InitializeComponent();			
		}

		public ReadQuarDB()
		{
			InitializeComponent();			
		}
	
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the components only on an explicit dispose, not during finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.oleDbSelectCommand1 = new System.Data.OleDb.OleDbCommand();
			this.oleDbInsertCommand1 = new System.Data.OleDb.OleDbCommand();
			this.connection = new System.Data.OleDb.OleDbConnection();
			this.quaritemsAdapter = new System.Data.OleDb.OleDbDataAdapter();
			this.oleDbSelectCommand2 = new System.Data.OleDb.OleDbCommand();
			this.oleDbInsertCommand2 = new System.Data.OleDb.OleDbCommand();
			this.quaritempropsAdapter = new System.Data.OleDb.OleDbDataAdapter();
			// 
			// oleDbSelectCommand1
			// 
			this.oleDbSelectCommand1.CommandText = "SELECT itemid, itempropsid, itemrawbagfile, itemrawdataencodetype, itemrawdatafil" +
				"e FROM quaritems";
			this.oleDbSelectCommand1.Connection = this.connection;
			// 
			// oleDbInsertCommand1
			// 
			this.oleDbInsertCommand1.CommandText = "INSERT INTO quaritems(itemid, itempropsid, itemrawbagfile, itemrawdataencodetype" +
				", itemrawdatafile) VALUES (?, ?, ?, ?, ?)";
			this.oleDbInsertCommand1.Connection = this.connection;
			this.oleDbInsertCommand1.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemid", System.Data.OleDb.OleDbType.VarWChar, 255, "itemid"));
			this.oleDbInsertCommand1.Parameters.Add(new System.Data.OleDb.OleDbParameter("itempropsid", System.Data.OleDb.OleDbType.VarWChar, 255, "itempropsid"));
			this.oleDbInsertCommand1.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemrawbagfile", System.Data.OleDb.OleDbType.VarWChar, 255, "itemrawbagfile"));
			this.oleDbInsertCommand1.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemrawdataencodetype", System.Data.OleDb.OleDbType.Integer, 0, "itemrawdataencodetype"));
			this.oleDbInsertCommand1.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemrawdatafile", System.Data.OleDb.OleDbType.VarWChar, 255, "itemrawdatafile"));
			// 
			// connection
			// 
			this.connection.ConnectionString = "Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Registry Path=;Jet OLEDB:Database" +
				" Locking Mode=1;Data Source=\"C:\\Documents and Settings\\user\\My Documents\\quarmda" +
				"t.mdb\";Jet OLEDB:Engine Type=5;Provider=\"Microsoft.Jet.OLEDB.4.0\";Jet OLEDB:System" +
				" database=;Jet OLEDB:SFP=False;persist security info=False;Extended Properties=" +
				";Mode=Share Deny None;Jet OLEDB:Encrypt Database=False;Jet OLEDB:Create System D" +
				"atabase=False;Jet OLEDB:Don\'t Copy Locale on Compact=False;Jet OLEDB:Compact Wit" +
				"hout Replica Repair=False;User ID=Admin;Jet OLEDB:Global Bulk Transactions=1";
			// 
			// quaritemsAdapter
			// 
			this.quaritemsAdapter.InsertCommand = this.oleDbInsertCommand1;
			this.quaritemsAdapter.SelectCommand = this.oleDbSelectCommand1;
			this.quaritemsAdapter.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] {
																										new System.Data.Common.DataTableMapping("Table", "quaritems", new System.Data.Common.DataColumnMapping[] {
																																																					  new System.Data.Common.DataColumnMapping("itemid", "itemid"),
																																																					  new System.Data.Common.DataColumnMapping("itempropsid", "itempropsid"),
																																																					  new System.Data.Common.DataColumnMapping("itemrawbagfile", "itemrawbagfile"),
																																																					  new System.Data.Common.DataColumnMapping("itemrawdataencodetype", "itemrawdataencodetype"),
																																																					  new System.Data.Common.DataColumnMapping("itemrawdatafile", "itemrawdatafile")})});
			// 
			// oleDbSelectCommand2
			// 
			this.oleDbSelectCommand2.CommandText = @"SELECT itemaddrcc, itemaddrto, itemdatabasename, itemdeliverydatepart, itemdeliverytime, itemdeliverytimepart, itemdisplaycc, itemdisplaydstaddr, itemdisplaysrcaddr, itemdisplayto, itemfoldername, itemid, itemidshort, itemmailboxname, itemmultiparttype, itempartcount, itempropsid, itemquarstoretime, itemreceivedbyaddrtype, itemreceivedbyemailaddress, itemreceivedbyname, itemscandirection, itemscanresult, itemsenderaddrtype, itemsenderemailaddress, itemsendername, itemsentrepresentingaddrtype, itemsentrepresentingemailaddress, itemsentrepresentingname, itemservername, itemsourceclassid, itemsourceid, itemsubject, itemsubmitdatepart, itemsubmittime, itemsubmittimepart, itemthreatreport, itemtopthreaterror, itemtopthreatparentpluginid, itemtopthreatpluginid, itemurlname FROM quaritemprops";
			this.oleDbSelectCommand2.Connection = this.connection;
			// 
			// oleDbInsertCommand2
			// 
			this.oleDbInsertCommand2.CommandText = @"INSERT INTO quaritemprops(itemaddrcc, itemaddrto, itemdatabasename, itemdeliverydatepart, itemdeliverytime, itemdeliverytimepart, itemdisplaycc, itemdisplaydstaddr, itemdisplaysrcaddr, itemdisplayto, itemfoldername, itemid, itemmailboxname, itemmultiparttype, itempartcount, itempropsid, itemquarstoretime, itemreceivedbyaddrtype, itemreceivedbyemailaddress, itemreceivedbyname, itemscandirection, itemscanresult, itemsenderaddrtype, itemsenderemailaddress, itemsendername, itemsentrepresentingaddrtype, itemsentrepresentingemailaddress, itemsentrepresentingname, itemservername, itemsourceclassid, itemsourceid, itemsubject, itemsubmitdatepart, itemsubmittime, itemsubmittimepart, itemthreatreport, itemtopthreaterror, itemtopthreatparentpluginid, itemtopthreatpluginid, itemurlname) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
			this.oleDbInsertCommand2.Connection = this.connection;
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemaddrcc", System.Data.OleDb.OleDbType.VarWChar, 0, "itemaddrcc"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemaddrto", System.Data.OleDb.OleDbType.VarWChar, 0, "itemaddrto"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdatabasename", System.Data.OleDb.OleDbType.VarWChar, 255, "itemdatabasename"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdeliverydatepart", System.Data.OleDb.OleDbType.DBDate, 0, "itemdeliverydatepart"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdeliverytime", System.Data.OleDb.OleDbType.DBDate, 0, "itemdeliverytime"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdeliverytimepart", System.Data.OleDb.OleDbType.DBDate, 0, "itemdeliverytimepart"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdisplaycc", System.Data.OleDb.OleDbType.VarWChar, 0, "itemdisplaycc"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdisplaydstaddr", System.Data.OleDb.OleDbType.VarWChar, 0, "itemdisplaydstaddr"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdisplaysrcaddr", System.Data.OleDb.OleDbType.VarWChar, 0, "itemdisplaysrcaddr"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemdisplayto", System.Data.OleDb.OleDbType.VarWChar, 0, "itemdisplayto"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemfoldername", System.Data.OleDb.OleDbType.VarWChar, 0, "itemfoldername"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemid", System.Data.OleDb.OleDbType.VarWChar, 255, "itemid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemmailboxname", System.Data.OleDb.OleDbType.VarWChar, 255, "itemmailboxname"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemmultiparttype", System.Data.OleDb.OleDbType.Integer, 0, "itemmultiparttype"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itempartcount", System.Data.OleDb.OleDbType.Integer, 0, "itempartcount"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itempropsid", System.Data.OleDb.OleDbType.VarWChar, 255, "itempropsid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemquarstoretime", System.Data.OleDb.OleDbType.Integer, 0, "itemquarstoretime"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemreceivedbyaddrtype", System.Data.OleDb.OleDbType.VarWChar, 50, "itemreceivedbyaddrtype"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemreceivedbyemailaddress", System.Data.OleDb.OleDbType.VarWChar, 255, "itemreceivedbyemailaddress"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemreceivedbyname", System.Data.OleDb.OleDbType.VarWChar, 255, "itemreceivedbyname"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemscandirection", System.Data.OleDb.OleDbType.Integer, 0, "itemscandirection"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemscanresult", System.Data.OleDb.OleDbType.Integer, 0, "itemscanresult"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsenderaddrtype", System.Data.OleDb.OleDbType.VarWChar, 50, "itemsenderaddrtype"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsenderemailaddress", System.Data.OleDb.OleDbType.VarWChar, 255, "itemsenderemailaddress"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsendername", System.Data.OleDb.OleDbType.VarWChar, 255, "itemsendername"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsentrepresentingaddrtype", System.Data.OleDb.OleDbType.VarWChar, 50, "itemsentrepresentingaddrtype"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsentrepresentingemailaddress", System.Data.OleDb.OleDbType.VarWChar, 255, "itemsentrepresentingemailaddress"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsentrepresentingname", System.Data.OleDb.OleDbType.VarWChar, 255, "itemsentrepresentingname"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemservername", System.Data.OleDb.OleDbType.VarWChar, 255, "itemservername"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsourceclassid", System.Data.OleDb.OleDbType.Integer, 0, "itemsourceclassid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsourceid", System.Data.OleDb.OleDbType.Integer, 0, "itemsourceid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsubject", System.Data.OleDb.OleDbType.VarWChar, 0, "itemsubject"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsubmitdatepart", System.Data.OleDb.OleDbType.DBDate, 0, "itemsubmitdatepart"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsubmittime", System.Data.OleDb.OleDbType.DBDate, 0, "itemsubmittime"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemsubmittimepart", System.Data.OleDb.OleDbType.DBDate, 0, "itemsubmittimepart"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemthreatreport", System.Data.OleDb.OleDbType.VarWChar, 0, "itemthreatreport"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemtopthreaterror", System.Data.OleDb.OleDbType.VarWChar, 0, "itemtopthreaterror"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemtopthreatparentpluginid", System.Data.OleDb.OleDbType.Integer, 0, "itemtopthreatparentpluginid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemtopthreatpluginid", System.Data.OleDb.OleDbType.Integer, 0, "itemtopthreatpluginid"));
			this.oleDbInsertCommand2.Parameters.Add(new System.Data.OleDb.OleDbParameter("itemurlname", System.Data.OleDb.OleDbType.VarWChar, 0, "itemurlname"));
			// 
			// quaritempropsAdapter
			// 
			this.quaritempropsAdapter.InsertCommand = this.oleDbInsertCommand2;
			this.quaritempropsAdapter.SelectCommand = this.oleDbSelectCommand2;
			this.quaritempropsAdapter.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] {
																										new System.Data.Common.DataTableMapping("Table", "quaritemprops", new System.Data.Common.DataColumnMapping[] {
																																																						  new System.Data.Common.DataColumnMapping("itemaddrcc", "itemaddrcc"),
																																																						  new System.Data.Common.DataColumnMapping("itemaddrto", "itemaddrto"),
																																																						  new System.Data.Common.DataColumnMapping("itemdatabasename", "itemdatabasename"),
																																																						  new System.Data.Common.DataColumnMapping("itemdeliverydatepart", "itemdeliverydatepart"),
																																																						  new System.Data.Common.DataColumnMapping("itemdeliverytime", "itemdeliverytime"),
																																																						  new System.Data.Common.DataColumnMapping("itemdeliverytimepart", "itemdeliverytimepart"),
																																																						  new System.Data.Common.DataColumnMapping("itemdisplaycc", "itemdisplaycc"),
																																																						  new System.Data.Common.DataColumnMapping("itemdisplaydstaddr", "itemdisplaydstaddr"),
																																																						  new System.Data.Common.DataColumnMapping("itemdisplaysrcaddr", "itemdisplaysrcaddr"),
																																																						  new System.Data.Common.DataColumnMapping("itemdisplayto", "itemdisplayto"),
																																																						  new System.Data.Common.DataColumnMapping("itemfoldername", "itemfoldername"),
																																																						  new System.Data.Common.DataColumnMapping("itemid", "itemid"),
																																																						  new System.Data.Common.DataColumnMapping("itemidshort", "itemidshort"),
																																																						  new System.Data.Common.DataColumnMapping("itemmailboxname", "itemmailboxname"),
																																																						  new System.Data.Common.DataColumnMapping("itemmultiparttype", "itemmultiparttype"),
																																																						  new System.Data.Common.DataColumnMapping("itempartcount", "itempartcount"),
																																																						  new System.Data.Common.DataColumnMapping("itempropsid", "itempropsid"),
																																																						  new System.Data.Common.DataColumnMapping("itemquarstoretime", "itemquarstoretime"),
																																																						  new System.Data.Common.DataColumnMapping("itemreceivedbyaddrtype", "itemreceivedbyaddrtype"),
																																																						  new System.Data.Common.DataColumnMapping("itemreceivedbyemailaddress", "itemreceivedbyemailaddress"),
																																																						  new System.Data.Common.DataColumnMapping("itemreceivedbyname", "itemreceivedbyname"),
																																																						  new System.Data.Common.DataColumnMapping("itemscandirection", "itemscandirection"),
																																																						  new System.Data.Common.DataColumnMapping("itemscanresult", "itemscanresult"),
																																																						  new System.Data.Common.DataColumnMapping("itemsenderaddrtype", "itemsenderaddrtype"),
																																																						  new System.Data.Common.DataColumnMapping("itemsenderemailaddress", "itemsenderemailaddress"),
																																																						  new System.Data.Common.DataColumnMapping("itemsendername", "itemsendername"),
																																																						  new System.Data.Common.DataColumnMapping("itemsentrepresentingaddrtype", "itemsentrepresentingaddrtype"),
																																																						  new System.Data.Common.DataColumnMapping("itemsentrepresentingemailaddress", "itemsentrepresentingemailaddress"),
																																																						  new System.Data.Common.DataColumnMapping("itemsentrepresentingname", "itemsentrepresentingname"),
																																																						  new System.Data.Common.DataColumnMapping("itemservername", "itemservername"),
																																																						  new System.Data.Common.DataColumnMapping("itemsourceclassid", "itemsourceclassid"),
																																																						  new System.Data.Common.DataColumnMapping("itemsourceid", "itemsourceid"),
																																																						  new System.Data.Common.DataColumnMapping("itemsubject", "itemsubject"),
																																																						  new System.Data.Common.DataColumnMapping("itemsubmitdatepart", "itemsubmitdatepart"),
																																																						  new System.Data.Common.DataColumnMapping("itemsubmittime", "itemsubmittime"),
																																																						  new System.Data.Common.DataColumnMapping("itemsubmittimepart", "itemsubmittimepart"),
																																																						  new System.Data.Common.DataColumnMapping("itemthreatreport", "itemthreatreport"),
																																																						  new System.Data.Common.DataColumnMapping("itemtopthreaterror", "itemtopthreaterror"),
																																																						  new System.Data.Common.DataColumnMapping("itemtopthreatparentpluginid", "itemtopthreatparentpluginid"),
																																																						  new System.Data.Common.DataColumnMapping("itemtopthreatpluginid", "itemtopthreatpluginid"),
																																																						  new System.Data.Common.DataColumnMapping("itemurlname", "itemurlname")})});

		}
		#endregion
	}
}
