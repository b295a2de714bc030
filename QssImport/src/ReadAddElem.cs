/*
 * Imports quarantined items one at a time. For each id handed out by the import window, it reads
 * the item's properties from an OLE DB quarantine database and decrypts the item's raw-data file
 * into a temp file. It then passes both to the input object of a remote quarantine store. work
 * drives the loop and reports each record's outcome back through the window. readRec runs the
 * joined query and builds the property table, with getElement turning missing, DB-null or empty
 * values into nulls that readRec then drops. The shared connection is locked around each query.
 */
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms; 
using System.Collections;
using System.Diagnostics;
using SelraNix.ML.QSS;
using MEC;

namespace QssImport
{
	public class ReadAddElem
	{
		//Database query strings
		//txtquarsql property of remote quarantine store object
		private const string selectRow ="SELECT * FROM quaritemprops AS props, quaritems AS items, quaritemparts AS itemparts WHERE (props.itemidshort=?) And (props.itemid=items.itemid) And (props.itempropsid=items.itempropsid) And (itemparts.itemid=items.itemid) And (itemparts.partindex=0);";

		/// <summary>
		/// Shared connection; readRec locks on this object while filling, so any other code using
		/// it should lock on it too.
		/// </summary>
		private OleDbConnection conn;
		private ImportWindow form;
		/// <summary>
		/// Joined to the raw file name by plain string concatenation, so it needs its own trailing
		/// directory separator.
		/// </summary>
		private string rawDataDir;
				

		//--------------------------------------------------------------------
		//	Ctor
		//--------------------------------------------------------------------

		public ReadAddElem(OleDbConnection conn, ImportWindow form, string pathtoRawDir)
		{
			
			this.form=form;
			this.conn = conn;
			rawDataDir=pathtoRawDir;
		}

		/// <summary>
		/// Loops until getNextId, run through the window's Invoke, returns zero or less. Each
		/// record starts as FAIL and becomes OK or DUPLICATE only from the store's result. Records
		/// with no matching row produce no output line, while records whose read failed produce a
		/// FAIL line with empty fields.
		/// </summary>
		public void work()
		{
			Logger.Initialize();

			IQuarantineStore rem_qss;
			IQuarInput msgOper;
			
			try
			{
				// If the remote store or its input object can't be obtained, nothing is imported
				// and no id is ever requested.
				RemotingActivator ractivator = new RemotingActivator();
				rem_qss = (IQuarantineStore) ractivator.GetObject(typeof(IQuarantineStore));
				msgOper = rem_qss.getQuarInput();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ReadAddElem: the quarantine store cannot be reached: " + ex.Message, "QssImport");
				return;
			}
			
			string OutputData = "";
			
			int RecordNo;
			Hashtable Hash;
			string rawdataPath;
			int BUFSIZE;
			byte [] outputb;
			string errorMessage = null;

			RecordNo = (int) form.Invoke(form.getNextId);

			while(RecordNo > 0)
			{
				// Hash comes back null when no row matches and empty when the query failed; only
				// the null case skips the output line below.
				readRec(RecordNo,conn,out Hash);
							
				OutputData="FAIL";
								
				try
				{
					if ( Hash != null)
					{
						
						// An empty Hash has no raw-file entry, so the path is just rawDataDir;
						// File.Exists reports false for a directory, leaving the outcome at FAIL.
						rawdataPath = rawDataDir + (string) Hash[MEC.ItemSchema.PROPID_ItemRawDataFile];
						// Write the file, if it exists						
						try
						{
							if(File.Exists(rawdataPath))
							{
								// 51200 bytes, that is 50 KiB, per decrypted read.
								BUFSIZE = 51200;
								outputb = new byte[BUFSIZE];
								// GetTempFileName creates an empty file; RawDataFS recreates it
								// and fills it with the decrypted data.
								string plainPath = Path.GetTempFileName();
								using (FileStream fsource = File.Open(rawdataPath, FileMode.Open))
								{
									RawDataFS fs = new RawDataFS(fsource,plainPath);
									// The decryptor must be drained fully: the closing zero-byte
									// read closes the plain file, so it is complete and released
									// before the store opens it.
									while(fs.Read(outputb, 0, BUFSIZE) > 0)
									{}
									fsource.Close();
								}
								// errorMessage is only logged when the result is neither success
								// nor duplicate.
								QSSRESULT result = msgOper.addQuarItem(Hash, plainPath, ref errorMessage);
								File.Delete(plainPath);

									if (result == QSSRESULT.QSSRESULT_NO_INSERT_DUPLICATE)
									{
										OutputData="DUPLICATE";
									}
									else if (result == QSSRESULT.RESULT_SUCCESS)
									{
										OutputData = "OK";
									}
									else
									{
										Trace.WriteLine("ReadAddElem: record " + RecordNo + " not added: " + errorMessage, "QssImport");
									}
									
								
							}
						}
						catch(Exception)
						{
							OutputData = "FAIL";
						}

						
						// Keys missing from Hash come through the Hashtable indexer as null, so a
						// partial record still prints.
						form.Invoke(form.printOutput, new Object[] {RecordNo,
															  Hash[MEC.ItemSchema.PROPID_ItemSenderEmailAddress],
															  Hash[MEC.ItemSchema.PROPID_ItemAddrTo],
															  Hash[MEC.ItemSchema.PROPID_ItemDeliveryTime],
															  Hash[MEC.ItemSchema.PROPID_ItemSubject],
															  OutputData,
															  Hash[MEC.ItemSchema.PROPID_ItemRawDataFile]
												   			} );
										


					}
				}
				catch(Exception)
				{
				}
									
				RecordNo = (int) form.Invoke(form.getNextId);
			}
		}//End work()
		

		
	/// <summary>
	/// Looks up one item by its short id, joining props, items and the first part (partindex 0),
	/// and maps the first row's columns to schema property keys. Returns the item id with a filled
	/// table on success. Any exception gives an empty string with an empty table. A query that
	/// matches no row gives an empty string with null.
	/// </summary>
	private string readRec(int recno,OleDbConnection conn, out Hashtable itemProps)
		{
			string messageGUID;
			
			try
			{
				OleDbCommand myselectCommand =new OleDbCommand();
				myselectCommand.CommandText=selectRow;
				myselectCommand.Connection=conn;

				OleDbParameter ItemIDParam=new OleDbParameter();
				ItemIDParam.OleDbType=OleDbType.Integer;
				ItemIDParam.Value=recno;
				myselectCommand.Parameters.Add(ItemIDParam);

				OleDbDataAdapter da = new OleDbDataAdapter();
				da.SelectCommand = myselectCommand;
				DataSet ds = new DataSet("items");
				// With no table mapping, Fill writes into the table named Table, so this is
				// Tables[0], the table that getElement reads.
				ds.Tables.Add("Table");
				
				int RowsFilled = 0;
				try
				{
					//LOCK
					lock(this.conn)
					{
						// The lock keeps this Fill from overlapping with any other code that locks
						// the same connection object.
						RowsFilled = da.Fill(ds);
					}
				}
				catch(Exception ex)
				{
					// an empty record shows as FAIL
					Trace.WriteLine("ReadAddElem: record " + recno + " not read: " + ex.Message, "QssImport");
					itemProps = new Hashtable();
					return "";
				}

				// When the join yields several rows, only the first is used.
				if( RowsFilled >= 1)
				{
				
					itemProps = new Hashtable();
					// A null id from getElement casts to a null string without error.
					messageGUID = (string) getElement("items.itemid",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemId]= messageGUID;
					itemProps[MEC.ItemSchema.PROPID_ItemRawDataFile]=getElement("itemrawdatafile",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemServerName]=getElement("itemservername",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemDatabaseName]=getElement("itemdatabasename",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemMailboxName]=getElement("itemmailboxname",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemFolderName]=getElement("itemfoldername",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemUrlName]=getElement("itemurlname",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSubject]=getElement("itemsubject",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSenderName]=getElement("itemsendername",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSenderAddrType]=getElement("itemsenderaddrtype",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSenderEmailAddress]=getElement("itemsenderemailaddress",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSentRepresentingName]=getElement("itemsentrepresentingname",ds);		
					itemProps[MEC.ItemSchema.PROPID_ItemSentRepresentingAddrType]=getElement("itemsentrepresentingaddrtype",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSentRepresentingEmailAddress]=getElement("itemsentrepresentingemailaddress",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemDisplayTo]=getElement("itemdisplayto",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemAddrTo]=getElement("itemaddrto",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemDisplayCc]=getElement("itemdisplaycc",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemAddrCc]=getElement("itemaddrcc",ds);
					// Convert.ToUInt32 turns a null from getElement into 0, so these three keys
					// survive the null sweep below. It throws on negative or non-numeric values,
					// which sends the record to the outer catch.
					itemProps[MEC.ItemSchema.PROPID_ItemSourceClassId]=Convert.ToUInt32(getElement("itemsourceclassid",ds));
					itemProps[MEC.ItemSchema.PROPID_ItemSourceId]=Convert.ToUInt32(getElement("itemsourceid",ds));
					itemProps[MEC.ItemSchema.PROPID_ItemMultiPartType]=Convert.ToUInt32(getElement("itemmultiparttype",ds));
					itemProps[MEC.ItemSchema.PROPID_ItemScanResult]=getElement("itemscanresult",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemScanDirection]=getElement("itemscandirection",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemThreatReport]=getElement("itemthreatreport",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemPartCount]=getElement("itempartcount",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemDeliveryTime]=getElement("itemdeliverytime",ds);
					itemProps[MEC.ItemSchema.PROPID_ItemSubmitTime]=getElement("itemsubmittime",ds);
					itemProps[MEC.ItemSchema.PROPID_PartFileName]=getElement("partfilename",ds);
					itemProps[MEC.ItemSchema.PROPID_PartContentType]=getElement("partcontenttype",ds);
					itemProps[MEC.ItemSchema.PROPID_PartDisplayName]=getElement("partdisplayname",ds);
					itemProps[MEC.ItemSchema.PROPID_PartContentLength]=getElement("partcontentlength",ds);

					// add uniqueid  NB: PROPID definitions should be visible!!!
					string uniqueEmailId = Guid.NewGuid().ToString();
					// add {} if not there
					if( (uniqueEmailId[0] != '{'))
					{
						uniqueEmailId =  "{" + uniqueEmailId + "}";
					}
					
					itemProps["http://schemas.landetro.com/selranix/item/uniqueemailid"]= uniqueEmailId;

					
					// remove any null object settings so default is taken
					ArrayList isNull = new ArrayList();
					// Null keys are collected first because removing entries from a Hashtable
					// while enumerating its keys throws.
					foreach(string key in itemProps.Keys)
					{
						if (itemProps[key] == null)
						{
							isNull.Add(key);
						}
					}

					foreach(string key in isNull)
					{
						itemProps.Remove(key);
					}
					isNull.Clear();

					return messageGUID;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("ReadAddElem: record " + recno + " not read: " + ex.Message, "QssImport");
				itemProps = new Hashtable();
				return "";
			}
			// Reached only when the query ran but matched no row.
			itemProps=null;
			return "";
		}
				
		/// <summary>
		/// Returns row 0's value for colname, or null when the column is absent or the value is
		/// DB-null or an empty string. It assumes at least one row exists, which readRec checks
		/// before calling.
		/// </summary>
		private object getElement(string colname,DataSet ds)
		{
					
			DataColumn column  = ds.Tables[0].Columns[colname];
			if (column == null)
			{
				return null;
			}
						
			int index = ds.Tables[0].Columns.IndexOf(column);
			object retval = ds.Tables[0].Rows[0].ItemArray[index];
	
			if( retval == System.DBNull.Value)
				return null;
			if( ( retval is string) && ((string) retval =="") )
				return null;
			return retval;
	
		}	
	
	}//End class ReadAddElem
}//End namespace QssImport
