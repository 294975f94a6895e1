using System;
using System.Data;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using System.IO;

namespace spanmargin {

	public partial class exchangemargin : BLL.BllDisposable {

		public bool ImportMg17spanexchangemargin(Ldcommon.ldclasslibrary loLdcommon, string tcExchangecode, string tcBooktypecode, 
			int tnVallan, string tcExchangeOperation, DateTime tdTransactiondate, string tcExchmarginfile, int tnDatasessionid, 
			int tnApplyreversemargin, out System.Data.DataTable tblSpantobelevied, LdAddon.ldclasslibrary  loLdAddon, 
			Ldmasters.ldclasslibrary loLdmasters,string tcMainFilename) {

			tblSpantobelevied = null; string lcIdentificationcode = string.Empty; string lcUniqueclientcode = string.Empty; 
			OracleCommand loOraclecommand;  OracleTransaction loOracletransaction = null; 

			loOraclecommand = loLdcommon.gcConn.CreateCommand();
			System.IO.StreamReader loStreamreader = null; DataTable ltblSettlementmaster; int lnSettno;
			DataTable ltblCustodian;  int lnUsercategorycode;   DataTable ltblOldclientcodetotable; DataTable ltblNewmaster;

			try {

				if (loLdcommon.gcConn.State != ConnectionState.Open) { //If connection fails
					loLdcommon.gcErrormessage = Convert.ToString(Ldmasters.ldclasslibrary.mixedcase(3)); return false;
				}

				//If the exe is a 32bit exe but the system is a 64 bit system then show error
				if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess == false) {
					loLdcommon.gcErrormessage = Convert.ToString(Ldmasters.ldclasslibrary.mixedcase(205)); //PLATFORM ERROR
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					return false;
				}

				if (string.IsNullOrEmpty(tcExchmarginfile)) { //If file name not entered
					loLdcommon.gcErrormessage = "File name not specified"; 
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					return false;
				}

				if (System.IO.File.Exists(tcExchmarginfile) == false) {	//if File entered not found
					loLdcommon.gcErrormessage = "File : " + tcExchmarginfile + "  dows not exist in the specified path";
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					return false;
				}

				ltblSettlementmaster = new DataTable();
				ltblSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 6, tcExchangecode, tcBooktypecode, -1, tdTransactiondate, loLdcommon);
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcIdentificationcode = null; return false;
				}

				if (ltblSettlementmaster.Rows.Count == 0) {	//If Exchange TRADING ENDS not defined in Settlement master
					loLdcommon.gcErrormessage = "Trading end is not defined in settlement master for exchange " + tcExchangecode.Trim() + " for date " + tdTransactiondate.ToString();
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcIdentificationcode = null; return false;
				}

				if (loLdcommon.checklockstatus("FO_DAILYMARGIN",tcExchangecode,tcBooktypecode,
					Convert.ToInt32(ltblSettlementmaster.Rows[0]["Yearendfrom"]),"",tdTransactiondate,false) != 1) 
				{ return false; }

				lnSettno = Convert.ToInt32(ltblSettlementmaster.Rows[0]["SETTLMENTNO"]); ltblSettlementmaster.Clear();
				ltblSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 5, tcExchangecode, tcBooktypecode, lnSettno, tdTransactiondate, loLdcommon);
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null; lcIdentificationcode = null;
					return false;
				}

				if (ltblSettlementmaster.Rows.Count == 0) {	//If Exchange Settlement not defined in Settlement master
					loLdcommon.gcErrormessage = "Trading end is not defined in settlement master for exchange " 
						+ tcExchangecode.Trim() + " for trading end " + lnSettno.ToString();
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcIdentificationcode = null; return false;
				}

				DateTime ldCompletiondate = Convert.ToDateTime(ltblSettlementmaster.Rows[0]["COMPLETIONDATE"]);

				ltblCustodian = new DataTable(); lnUsercategorycode = 1;
				ltblCustodian = loLdmasters.getCustodianmaster(lnUsercategorycode, tnDatasessionid, "*", "", "", loLdcommon);
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null;
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null; lcIdentificationcode = null;
					return false;
				}

				ltblCustodian.PrimaryKey = new DataColumn[] { ltblCustodian.Columns["EXCHANGECODE"], ltblCustodian.Columns["Cpid"] };

				ltblOldclientcodetotable = new DataTable();
				ltblOldclientcodetotable = getClientlisttable(17, loLdcommon, "", "", "");
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
					ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null; 
					lcIdentificationcode = null; return false;
				}

				ltblOldclientcodetotable.PrimaryKey = new DataColumn[] { ltblOldclientcodetotable.Columns["Oldclientcode"] };

				ltblNewmaster = new DataTable();
				tranpluspos.tranposplus loNetposplus = new tranpluspos.tranposplus();

				string lctransactiondateferomto = string.Empty; string lctransactiondaterange = string.Empty;
				string lcsegindicator = string.Empty; string lcordertype = string.Empty;
				string lcbuysellindicator = string.Empty; string lctradeaccounttype = string.Empty;
				string lcuniqueclientcode = string.Empty; string lcproFerogeneric = string.Empty;

				ltblNewmaster = loNetposplus.cashplusfonetoutstandingposition(7, lctransactiondateferomto, lctransactiondaterange, lcsegindicator,
						lcordertype, lcbuysellindicator, lctradeaccounttype, lcuniqueclientcode, " WHERE EXCHANGECODE='" 
					+ (tcExchangecode ?? string.Empty).Replace("'", "''") + "' AND BOOKTYPECODE='" + (tcBooktypecode ?? string.Empty).Replace("'", "''")
					+ "' AND SCRIPCODE>" + tnVallan.ToString() + " ", loLdcommon, 
					lcproFerogeneric, true, false, false);

				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
					ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null; 
					ltblNewmaster?.Dispose(); ltblNewmaster = null; lcIdentificationcode = null; return false;
				}

				var laSpantogofalloutfile = new System.Collections.Generic.List<string>();
				var laSpantogofalloutexchangecode = new System.Collections.Generic.List<string>();
				var laSpantogofalloutscripcode = new System.Collections.Generic.List<string>();
				var laSpantogofalloutobligationdate = new System.Collections.Generic.List<DateTime>();
				var laSpantogofalloutamount = new System.Collections.Generic.List<double>();
				var laSpantogofalloutsettlementnumber = new System.Collections.Generic.List<int>();

				DataTable ltblSpantobelevied = new DataTable(); 
				lcIdentificationcode = "Select dailymarginsessionno,recordchangeid, FIRMNUMBER,";
				lcIdentificationcode += "case when nvl(ELR,0)>0 then VARMARGINHOLD else 0 End as spanmargin,case when nvl(ELR,0)=0 then VARMARGINHOLD else 0 End as ELM,";
				lcIdentificationcode += "EXCHANGECODE,SCRIPCODE,SERIESCATEGORYCODE,PARTYCLASSIFICATI,";
				lcIdentificationcode += "ORIGINALPRICE,VARMARGINHOLD,ADDMARGINHOLD,ELR,ADDSPREADAMT,TOTALAMTPAYABLE,DAILYMARGINDATE BUSINESSDATE,";
				lcIdentificationcode += "CATEGORY,BOOKTYPECODE,CPID,RECORDNUMBER,CLEARINGEXPOSUREMARGIN";
				lcIdentificationcode += " from DAILYMARGIN WHERE BUSINESSLINECODE IN(1,2)";
				// "and 1=2" makes the query return no rows, so Fill only builds an empty table
				// with the DAILYMARGIN column layout; the SELECT list fixes which columns rows
				// added later can set.
				lcIdentificationcode += " and 1=2";
				lcIdentificationcode += " order by 1";

				loLdcommon.moDataadapter = new OracleDataAdapter(lcIdentificationcode, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(ltblSpantobelevied);

				DataTable ltbCurrerntSettlementmargin = new DataTable();
				lcIdentificationcode = "Select dailymarginsessionno, FIRMNUMBER,";
				lcIdentificationcode += "EXCHANGECODE,SCRIPCODE,SERIESCATEGORYCODE,PARTYCLASSIFICATI,";
				lcIdentificationcode += "CATEGORY,BOOKTYPECODE,CPID,RECORDNUMBER,CLEARINGEXPOSUREMARGIN";
				lcIdentificationcode += ",ORIGINALPRICE,DAILYMARGINDATE";
				lcIdentificationcode += ",recordchangeid";
				lcIdentificationcode += " from DAILYMARGIN WHERE BUSINESSLINECODE IN(1,2)";
				// The false condition yields an empty table with the schema only; rows are added
				// in memory and this table is never written back by the code here.
				lcIdentificationcode += " and 1=2";
				lcIdentificationcode += " order by 1";

				loLdcommon.moDataadapter = new OracleDataAdapter(lcIdentificationcode, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(ltbCurrerntSettlementmargin);

				//Set primary key 
				ltbCurrerntSettlementmargin.PrimaryKey = new DataColumn[] { ltbCurrerntSettlementmargin.Columns["CPID"] };

				DataTable ltblExchangemarginfile = new DataTable();

				// Only IMPORTSPANEL and IMPORTSPANNOMARGIN read the file; any other operation
				// leaves the margin file table empty, so the client loop and the reverse margin
				// step add nothing.
				switch (tcExchangeOperation.Trim()) {
					case "IMPORTSPANEL":
					case "IMPORTSPANNOMARGIN":
						lcIdentificationcode = string.Empty;
						lcIdentificationcode = "Select A.BUSINESSDATE, A.CLIENT, A.OUTSTANDINGPOSITION,";
						lcIdentificationcode += " A.MARGIN, B.credittousercode UNIQUECLIENTCODE";
						lcIdentificationcode += " from FO_SPANMARGIN_IMPORT A LEFT OUTER JOIN CUSTODIANCUSTODIANCROSSREF B ";
						lcIdentificationcode += " ON A.POSTUSERCODE=B.USERCODE";
						lcIdentificationcode += " where B.credittousertype=1 and A.USERTYPECODE IN(2,4)";
						// Schema-only fill again: the file lines are loaded into this table, not
						// read from FO_SPANMARGIN_IMPORT.
						lcIdentificationcode += " and 1=2";
						lcIdentificationcode += " order by 1";
						loLdcommon.moDataadapter = new OracleDataAdapter(lcIdentificationcode, loLdcommon.gcConn);
						loLdcommon.moDataadapter.Fill(ltblExchangemarginfile);
						loStreamreader = File.OpenText(tcExchmarginfile); int lirecordcounter = 0; int ljimportcount = 0;
						// Peek returns -1 at end of stream, so an empty file imports zero lines
						// and still goes on to the update and commit.
						while (loStreamreader.Peek() != -1) {
							// Split on commas with no quote handling, so a field holding a comma
							// changes the column count and fails the check below.
							string[] lastring = loStreamreader.ReadLine().Split(',');
							lirecordcounter++;
							// Any bad line stops the whole import before the transaction starts,
							// so nothing is written for a partly valid file.
							if (lastring.Length != 4) { //Each row must have exactly 4 comma separated columns
								loStreamreader.Close(); loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " + tcExchangecode.Trim() + ".  Incorrect file format";
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
								ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltbCurrerntSettlementmargin?.Dispose(); ltbCurrerntSettlementmargin = null;
								ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
								ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
								ltblNewmaster?.Dispose(); ltblNewmaster = null; lcIdentificationcode = null; return false;
							}
							DataRow ldrExchmarginimport = ltblExchangemarginfile.NewRow();
							// Convert.ToDateTime uses the current culture and throws
							// FormatException on an unparseable date, which ends in the catch
							// block. A time part other than midnight on either side makes the
							// dates unequal.
							if (Convert.ToDateTime(lastring[0]) != tdTransactiondate) {
								loStreamreader.Close(); loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " 
									+ tcExchangecode.Trim() + ".  File has data for different date. Expecting date : " + tdTransactiondate.ToString();
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
								ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltbCurrerntSettlementmargin?.Dispose(); ltbCurrerntSettlementmargin = null;
								ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
								ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
								ltblNewmaster?.Dispose(); ltblNewmaster = null; lcIdentificationcode = null; return false;
							}
							string lcDummyDouble = lastring[2];
							ldrExchmarginimport["BUSINESSDATE"] = lastring[0]; ldrExchmarginimport["CLIENT"] = lastring[1];
							double lnDummyout111;
							// Column 2, the outstanding position, is checked as a number here;
							// column 3 is the margin.
							if (double.TryParse(lcDummyDouble, out lnDummyout111)) {
								ldrExchmarginimport["OUTSTANDINGPOSITION"] = Convert.ToDouble(lcDummyDouble);
							} else { loStreamreader.Close(); 
								loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " + tcExchangecode.Trim() + ". Error reading amount  '" + lastring[1] + "' in line";
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } 
								return false;
							}
							ldrExchmarginimport["MARGIN"] = lastring[3];
							// Looks up the file's client code in the custodian master by exchange
							// and Cpid; when found its Cpid is used, otherwise the raw client code
							// stays as the unique client code.
							DataRow ltblClientcode = ltblCustodian.Rows.Find(new object[] { tcExchangecode, lastring[1] });
							if (ltblClientcode != null) { ldrExchmarginimport["UNIQUECLIENTCODE"] = ltblClientcode["Cpid"]; } else { ldrExchmarginimport["UNIQUECLIENTCODE"] = lastring[1]; }
							ljimportcount++; ltblExchangemarginfile.Rows.Add(ldrExchmarginimport);
						}
						// Records the import stats: total lines read, lines imported, file size in
						// bytes and last write time. Both counters are equal here because any bad
						// line returns first.
						loLdcommon.setUserImportFilesstat(tdTransactiondate,
							"FOMARGIN", tcMainFilename, tcExchangecode, tcBooktypecode,
							tnVallan, lirecordcounter, ljimportcount, (new FileInfo(tcExchmarginfile)).Length,System.IO.File.GetLastWriteTime(tcExchmarginfile), 
							0, 0.00);
						break;
				}

				// Closed here so the file is released before the database work, even though the
				// finally block does not touch the reader.
				if (loStreamreader != null) { loStreamreader.Close(); }

				// Runs once per imported line; a client code repeated in the file is only handled
				// the first time, because the row added below makes later Find calls succeed.
				for (int ljCounter = 0; ljCounter <= ltblExchangemarginfile.Rows.Count - 1; ljCounter++) {
					//Clients without a margin row for the day get one from the account holder master
					string lcSingleClientcodetofindincustodian = Convert.ToString(ltblExchangemarginfile.Rows[ljCounter]["UNIQUECLIENTCODE"]);
					// Kept outside the loop so the catch block can log which client was being
					// processed.
					lcUniqueclientcode = lcSingleClientcodetofindincustodian; //for error log

					if (ltbCurrerntSettlementmargin.Rows.Find(new object[] { lcSingleClientcodetofindincustodian }) == null) {//no margin row for this client yet
						// Clients missing from the old client table are skipped without error, so
						// a file line can produce no margin row.
						DataRow ldrAccountholderdetailsforclientcodenotincustodian = ltblOldclientcodetotable.Rows.Find(new object[] { lcSingleClientcodetofindincustodian });
						if (ldrAccountholderdetailsforclientcodenotincustodian != null) {
							//Copy data from account holder master to add the client margin row
							DataRow ldrCustoadyinsert = ltbCurrerntSettlementmargin.NewRow();
							ldrCustoadyinsert["EXCHANGECODE"] = tcExchangecode;
							ldrCustoadyinsert["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"];
							ldrCustoadyinsert["DAILYMARGINDATE"] = tdTransactiondate;
							ldrCustoadyinsert["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"];
							ldrCustoadyinsert["RECORDCHANGEID"] = ldrAccountholderdetailsforclientcodenotincustodian["RECORDCHANGEID"];
							ldrCustoadyinsert["RECORDNUMBER"] = 0;
							ltbCurrerntSettlementmargin.Rows.Add(ldrCustoadyinsert);
							DataRow[] ltblClientcodesandsegindicatorxpositiontable = ltblNewmaster.Select("CPID='" + Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]) + "' and SEGMENTINDICATOR IN(4,8)");//4 ANd 8 are X posn
							// One margin row is added per matching position row, each with the
							// client's full file margin, so a client with three positions gets
							// three rows carrying the same amount.
							if (ltblClientcodesandsegindicatorxpositiontable.Length > 0) { //Have any X position on the nselc table
								double lnDummynetqty = 0.00;
								for (int ljCounter1 = 0; ljCounter1 <= ltblClientcodesandsegindicatorxpositiontable.Length - 1; ljCounter1++) {
									// This total is summed but not used after the loop.
									lnDummynetqty = lnDummynetqty + Convert.ToDouble(ltblClientcodesandsegindicatorxpositiontable[ljCounter1]["Netquantity"]);
								}
								for (int ljCounter1 = 0; ljCounter1 <= ltblClientcodesandsegindicatorxpositiontable.Length - 1; ljCounter1++) {
									DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
									ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
									ldrpositiontoimport["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"];
									ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
									ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"];
									ldrpositiontoimport["RECORDNUMBER"] = ltblClientcodesandsegindicatorxpositiontable[ljCounter1]["RECORDNUMBER"];
									ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
									laSpantogofalloutfile.Add(loLdcommon.gcFirmnumber);	
									laSpantogofalloutexchangecode.Add(tcExchangecode);
									laSpantogofalloutscripcode.Add(Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]));
									laSpantogofalloutobligationdate.Add(tdTransactiondate);
									laSpantogofalloutamount.Add(Convert.ToDouble(ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"]));
									laSpantogofalloutsettlementnumber.Add(Convert.ToInt32(ltblClientcodesandsegindicatorxpositiontable[ljCounter1]["RECORDNUMBER"]));
								}
							} else { //Have No X position in the nselc table
								DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
								ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
								ldrpositiontoimport["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"]; ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
								ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"]; ldrpositiontoimport["RECORDNUMBER"] = 0;
								ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
								laSpantogofalloutfile.Add(loLdcommon.gcFirmnumber);	laSpantogofalloutexchangecode.Add(tcExchangecode);
								laSpantogofalloutscripcode.Add(Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]));
								laSpantogofalloutobligationdate.Add(tdTransactiondate);
								laSpantogofalloutamount.Add(Convert.ToDouble(ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"]));
								laSpantogofalloutsettlementnumber.Add(0);
							}
						}
					}
				}

				if (tcExchangeOperation.Trim() == "IMPORTSPANEL" || tcExchangeOperation.Trim() == "IMPORTSPANNOMARGIN") {
					if (tnApplyreversemargin == 1) {
						// Every client with profile type 20 and no margin row yet gets one row whose
						// margin is the total of all file margins, for example lines of 100 and 250
						// give 350 to each such client.
						for (int ljCounter = 0; ljCounter < ltblOldclientcodetotable.Rows.Count; ljCounter++) {//check all clients in account holder party master
							// Compared as a string, so the column value must convert to exactly
							// "20".
							if (Convert.ToString(ltblOldclientcodetotable.Rows[ljCounter]["PARTYPROFILETYPECODE"]) == "20" && ltbCurrerntSettlementmargin.Rows.Find(new object[] { ltblOldclientcodetotable.Rows[ljCounter]["CPID"] }) == null) {
								double lndummytoreverse = 0.00;
								for (int ljCounter1 = 0; ljCounter1 <= ltblExchangemarginfile.Rows.Count - 1; ljCounter1++) { lndummytoreverse = lndummytoreverse + Convert.ToDouble(ltblExchangemarginfile.Rows[ljCounter1]["MARGIN"]); }//Find total amt to reverse
								DataRow ldrmarginallocatetoccustodian = ltbCurrerntSettlementmargin.NewRow();
								ldrmarginallocatetoccustodian["EXCHANGECODE"] = tcExchangecode;
								ldrmarginallocatetoccustodian["CPID"] = ltblOldclientcodetotable.Rows[ljCounter]["CPID"];
								ldrmarginallocatetoccustodian["CLEARINGEXPOSUREMARGIN"] = lndummytoreverse;
								ldrmarginallocatetoccustodian["DAILYMARGINDATE"] = tdTransactiondate;
								ldrmarginallocatetoccustodian["RECORDCHANGEID"] = ltblOldclientcodetotable.Rows[ljCounter]["RECORDCHANGEID"];
								ldrmarginallocatetoccustodian["RECORDNUMBER"] = 0;
								ltbCurrerntSettlementmargin.Rows.Add(ldrmarginallocatetoccustodian);
								DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
								ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
								ldrpositiontoimport["CPID"] = ltblOldclientcodetotable.Rows[ljCounter]["CPID"]; ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
								ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = lndummytoreverse; ldrpositiontoimport["RECORDNUMBER"] = 0;
								ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
								laSpantogofalloutfile.Add(loLdcommon.gcFirmnumber); laSpantogofalloutexchangecode.Add(tcExchangecode);
								laSpantogofalloutscripcode.Add(Convert.ToString(ltblOldclientcodetotable.Rows[ljCounter]["CPID"]));
								laSpantogofalloutobligationdate.Add(tdTransactiondate);
								laSpantogofalloutamount.Add(lndummytoreverse);
								laSpantogofalloutsettlementnumber.Add(0);
							}
						}
					}
				}

				// Everything after BeginTransaction is committed together or rolled back in the
				// catch block.
				loOraclecommand.CommandType = System.Data.CommandType.Text;
				// Start a local transaction with read committed isolation level
				loOracletransaction = loLdcommon.gcConn.BeginTransaction();
				// Assign transaction object for a pending local transaction
				loOraclecommand.Transaction = loOracletransaction;
				// Increments the counter for every existing import row of this firm, exchange and
				// date; zero matching rows is not treated as an error.
				loOraclecommand.CommandText = "UPDATE FO_SPANMARGIN_IMPORT SET IMPORTCOUNTER=IMPORTCOUNTER+1";
				loOraclecommand.CommandText += "  WHERE FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchcode AND BUSINESSDATE=:tdSettdt";

				loOraclecommand.Parameters.Clear();
				loOraclecommand.Parameters.Add("tcFirmnumber", loLdcommon.gcFirmnumber);
				loOraclecommand.Parameters.Add("tcExchcode", tcExchangecode);
				loOraclecommand.Parameters.Add("tdSettdt", tdTransactiondate);
				loOraclecommand.ExecuteNonQuery();

				// Skipped when no new client rows were built, which avoids an array bind with a
				// count of zero.
				if (laSpantogofalloutfile.Count > 0) {
					lcIdentificationcode = string.Empty;
					lcIdentificationcode = "UPDATE DAILYMARGIN SET interclearingvarhold=:tninterclearingvarhold";
					lcIdentificationcode += " WHERE FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchcode";
					lcIdentificationcode += " AND CPID=:tcCpid AND DAILYMARGINDATE=:tdSettdt";
					loOraclecommand.CommandText = lcIdentificationcode;
					loOraclecommand.CommandType = System.Data.CommandType.Text;
					// Bind by name because parameters are added in a different order than they
					// appear in the SQL.
					loOraclecommand.BindByName = true;
					// Array binding runs the UPDATE once per list element, so every bound array
					// must have the same length as laSpantogofalloutfile; the lists are filled
					// together for that reason.
					loOraclecommand.ArrayBindCount = laSpantogofalloutfile.Count;

					// Char parameters are fixed length, so values shorter than 10 or 4 characters
					// are blank padded when compared with the column.
					OracleParameter ldbloledbFirmnumberserno = new OracleParameter("tcFirmnumber", OracleDbType.Char, 10, ParameterDirection.Input);
					OracleParameter ldbloledbExchangecode = new OracleParameter("tcExchcode", OracleDbType.Char, 4, ParameterDirection.Input);
					OracleParameter ldbloledbTradedate = new OracleParameter("tcCpid", OracleDbType.Char, 10, ParameterDirection.Input);
					OracleParameter ldbloledbSettlementdate = new OracleParameter("tdSettdt", OracleDbType.Date);
					OracleParameter ldbloledbMarginRate = new OracleParameter("tninterclearingvarhold", OracleDbType.Double, 1, ParameterDirection.Input);
					ldbloledbFirmnumberserno.Value = laSpantogofalloutfile.ToArray();
					ldbloledbExchangecode.Value = laSpantogofalloutexchangecode.ToArray();
					ldbloledbTradedate.Value = laSpantogofalloutscripcode.ToArray();
					ldbloledbSettlementdate.Value = laSpantogofalloutobligationdate.ToArray();
					ldbloledbMarginRate.Value = laSpantogofalloutamount.ToArray();
					loOraclecommand.Parameters.Clear();
					loOraclecommand.Parameters.Add(ldbloledbFirmnumberserno);
					loOraclecommand.Parameters.Add(ldbloledbExchangecode);
					loOraclecommand.Parameters.Add(ldbloledbTradedate);
					loOraclecommand.Parameters.Add(ldbloledbSettlementdate);
					loOraclecommand.Parameters.Add(ldbloledbMarginRate);
					loOraclecommand.ExecuteNonQuery();
					ldbloledbFirmnumberserno?.Dispose(); ldbloledbExchangecode?.Dispose(); ldbloledbTradedate?.Dispose();
					ldbloledbSettlementdate?.Dispose(); ldbloledbMarginRate?.Dispose();
					ldbloledbFirmnumberserno = null; ldbloledbExchangecode = null; ldbloledbTradedate = null;
					ldbloledbSettlementdate = null; ldbloledbMarginRate = null;
				}

				#region "Supersedes requirement"

				//Commit the transaction
				loOracletransaction.Commit();
				loOraclecommand.Parameters.Clear();
				loOracletransaction?.Dispose(); loOracletransaction = null;
				loOraclecommand?.Dispose(); loOraclecommand = null;
				// The caller receives the table reference, but it is disposed a few lines below,
				// so callers should only rely on its rows, not on it staying undisposed.
				tblSpantobelevied = ltblSpantobelevied;

				#endregion

				laSpantogofalloutfile?.Clear(); laSpantogofalloutexchangecode?.Clear(); laSpantogofalloutscripcode?.Clear(); laSpantogofalloutobligationdate?.Clear();
				laSpantogofalloutamount?.Clear(); laSpantogofalloutsettlementnumber?.Clear();
				laSpantogofalloutfile = null; laSpantogofalloutexchangecode = null; laSpantogofalloutscripcode = null; laSpantogofalloutobligationdate = null;
				laSpantogofalloutamount = null; laSpantogofalloutsettlementnumber = null;

				ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltbCurrerntSettlementmargin?.Dispose(); ltbCurrerntSettlementmargin = null;

				ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
				ltblNewmaster?.Dispose(); ltblNewmaster = null; lcIdentificationcode = null;

				if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
				return true;

			} catch (Exception loException) {
				// Reads the trailing ":line N" from the stack trace, which only appears when debug
				// symbols are present; otherwise the logged line stays 0.
				int lnLinenumber = 0; if (System.Text.RegularExpressions.Regex.IsMatch(loException.StackTrace, @":line \d+$")) {
					// Takes the text after the last ":line", the number of this method's frame.
					if (System.Text.RegularExpressions.Regex.Match(loException.StackTrace, @":line \d+$").Index > 0) { lnLinenumber = Convert.ToInt32(loException.StackTrace.Substring(loException.StackTrace.LastIndexOf(":line") + 6)); }
				}
				loLdcommon.gcErrormessage = "Error : " + loException.Message + System.Environment.NewLine + "Module Name : " + System.Reflection.MethodBase.GetCurrentMethod().Name + "    Line : " + lnLinenumber.ToString();
				// The last SQL text and client code are logged to show how far the import got.
				loLdcommon.WriteToErrorLog("FO_SPANMARGIN",loException.StackTrace, loLdcommon.gcErrormessage,loLdcommon.gcFirmnumber,loLdcommon.gcUserid, lcIdentificationcode + " : " + lcUniqueclientcode);
				if (loStreamreader != null) { loStreamreader.Close(); } loStreamreader?.Dispose(); loStreamreader = null;
				// A transaction that was already committed was set to null, so rollback only runs
				// for one still open.
				if (loOracletransaction?.Connection != null) { loOracletransaction.Rollback(); } 
				if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
				return false;
			} finally {
				// Disposes and clears the shared connection on every path, so loLdcommon needs a
				// new connection before it is used again.
				loLdcommon.moDataadapter?.Dispose(); loLdcommon.moDataadapter = null; loLdcommon.gcConn?.Dispose(); loLdcommon.gcConn = null;
			}
		}
	}
}
