/*
 * Imports a comma-separated margin file for one exchange, book type and transaction date and
 * writes each client's margin into DAILYMARGIN. The method first checks the connection, the
 * process bitness and the file. It then loads lookup tables: settlement master (two calls),
 * custodian master, an old-client-code map and outstanding positions. It stops with gcErrormessage
 * set at the first helper that does not report "OK". File lines become rows of an in-memory table,
 * are matched to clients, and are expanded into parallel lists of update values, with optional
 * reverse-margin rows added. One Oracle transaction then bumps IMPORTCOUNTER and array-binds the
 * DAILYMARGIN update, and the built rows come back through the out table.
 */
using System;
using System.Data;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using System.IO;

namespace spanmargin {

	public partial class exchangemargin : BLL.BllDisposable {

		/// <summary>
		/// Returns true only after the transaction commits; every other path returns false with
		/// gcErrormessage describing the stop, except the lock check. Whatever happens, the finally
		/// block disposes loLdcommon.moDataadapter and loLdcommon.gcConn and sets both to null, so
		/// a caller must supply a fresh open connection before any further call.
		/// </summary>
		public bool ImportMg17spanexchangemargin(Ldcommon.ldclasslibrary loLdcommon, string tcExchangecode, string tcBooktypecode, 
			int tnVallan, string tcExchangeOperation, DateTime tdTransactiondate, string tcExchmarginfile, int tnDatasessionid, 
			int tnApplyreversemargin, out System.Data.DataTable tblSpantobelevied, LdAddon.ldclasslibrary  loLdAddon, 
			Ldmasters.ldclasslibrary loLdmasters,string tcMainFilename) {

			// The out table stays null on every failure path; it is assigned only after the
			// commit.
			tblSpantobelevied = null; string lcSql = string.Empty; string lcUniqueclientcode = string.Empty; 
			OracleCommand loOraclecommand;  OracleTransaction loOracletransaction = null; 

			loOraclecommand = loLdcommon.gcConn.CreateCommand();
			System.IO.StreamReader loStreamreader = null; DataTable ltblSettlementmaster; int lnSettno;
			DataTable ltblCustodian;  int lnUsercategorycode;   DataTable ltblOldclientcodetotable; DataTable ltblOutstandingposition;

			try {

				// A closed connection ends the call at once; the message text comes from the
				// mixedcase lookup and is not built here.
				if (loLdcommon.gcConn.State != ConnectionState.Open) { //If connection fails
					loLdcommon.gcErrormessage = Convert.ToString(Ldmasters.ldclasslibrary.mixedcase(3)); return false;
				}

				//If the exe is a 32bit exe but the system is a 64 bit system then show error
				if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess == false) {
					loLdcommon.gcErrormessage = Convert.ToString(Ldmasters.ldclasslibrary.mixedcase(205)); //PLATFORM ERROR
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					return false;
				}

				// A null or empty path is rejected before File.Exists is tried.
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
				// The first settlement-master call is keyed on the transaction date. Its first row
				// supplies Yearendfrom for the lock check and SETTLMENTNO for the second call.
				ltblSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 6, tcExchangecode, tcBooktypecode, -1, tdTransactiondate, loLdcommon);
				// Helpers report success by a message starting with "OK". A message shorter than
				// two characters makes Substring throw, and the catch block turns that into a
				// logged failure.
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcSql = null; return false;
				}

				if (ltblSettlementmaster.Rows.Count == 0) {	//If Exchange TRADING ENDS not defined in Settlement master
					loLdcommon.gcErrormessage = "Trading end is not defined in settlement master for exchange " + tcExchangecode.Trim() + " for date " + tdTransactiondate.ToString();
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcSql = null; return false;
				}

				// The import goes on only when the lock check returns exactly 1. Any other value
				// returns false without a message set here. The finally block still disposes the
				// connection.
				if (loLdcommon.checklockstatus("FO_DAILYMARGIN",tcExchangecode,tcBooktypecode,
					Convert.ToInt32(ltblSettlementmaster.Rows[0]["Yearendfrom"]),"",tdTransactiondate,false) != 1) 
				{ return false; }

				// The second call uses mode 5 with the settlement number found above and must
				// return at least one row. Its first row supplies COMPLETIONDATE.
				lnSettno = Convert.ToInt32(ltblSettlementmaster.Rows[0]["SETTLMENTNO"]); ltblSettlementmaster.Clear();
				ltblSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 5, tcExchangecode, tcBooktypecode, lnSettno, tdTransactiondate, loLdcommon);
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null; lcSql = null;
					return false;
				}

				if (ltblSettlementmaster.Rows.Count == 0) {	//If Exchange Settlement not defined in Settlement master
					loLdcommon.gcErrormessage = "Trading end is not defined in settlement master for exchange " 
						+ tcExchangecode.Trim() + " for trading end " + lnSettno.ToString();
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null;
					lcSql = null; return false;
				}

				DateTime ldCompletiondate = Convert.ToDateTime(ltblSettlementmaster.Rows[0]["COMPLETIONDATE"]);

				ltblCustodian = new DataTable(); lnUsercategorycode = 1;
				ltblCustodian = loLdmasters.getCustodianmaster(lnUsercategorycode, tnDatasessionid, "*", "", "", loLdcommon);
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null;
					ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; loStreamreader?.Dispose(); loStreamreader = null; lcSql = null;
					return false;
				}

				// The composite key (EXCHANGECODE, Cpid) is what lets the file loop find a
				// custodian row with Rows.Find on exchange code plus the file's client column.
				// Setting the key throws if the master holds duplicate pairs.
				ltblCustodian.PrimaryKey = new DataColumn[] { ltblCustodian.Columns["EXCHANGECODE"], ltblCustodian.Columns["Cpid"] };

				ltblOldclientcodetotable = new DataTable();
				// Besides Oldclientcode, which becomes the lookup key, rows of this table supply
				// CPID, RECORDCHANGEID and PARTYPROFILETYPECODE to the steps below.
				ltblOldclientcodetotable = getClientlisttable(17, loLdcommon, "", "", "");
				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
					ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null; 
					lcSql = null; return false;
				}

				ltblOldclientcodetotable.PrimaryKey = new DataColumn[] { ltblOldclientcodetotable.Columns["Oldclientcode"] };

				ltblOutstandingposition = new DataTable();
				tranpluspos.tranposplus loNetposplus = new tranpluspos.tranposplus();

				string lctransactiondatefromto = string.Empty; string lctransactiondaterange = string.Empty;
				string lcsegindicator = string.Empty; string lcordertype = string.Empty;
				string lcbuysellindicator = string.Empty; string lctradeaccounttype = string.Empty;
				string lcuniqueclientcode = string.Empty; string lcprogeneric = string.Empty;

				// The WHERE text doubles any apostrophe in the exchange and book codes so they
				// stay inside their SQL literals. tnVallan is an int, so only digits are appended.
				// Later steps read CPID, SEGMENTINDICATOR and RECORDNUMBER from the result.
				ltblOutstandingposition = loNetposplus.cashplusfonetoutstandingposition(7, lctransactiondatefromto, lctransactiondaterange, lcsegindicator,
						lcordertype, lcbuysellindicator, lctradeaccounttype, lcuniqueclientcode, " WHERE EXCHANGECODE='" 
					+ (tcExchangecode ?? string.Empty).Replace("'", "''") + "' AND BOOKTYPECODE='" + (tcBooktypecode ?? string.Empty).Replace("'", "''")
					+ "' AND SCRIPCODE>" + tnVallan.ToString() + " ", loLdcommon, 
					lcprogeneric, true, false, false);

				if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
					if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
					ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
					ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null; 
					ltblOutstandingposition?.Dispose(); ltblOutstandingposition = null; lcSql = null; return false;
				}

				// Six parallel lists: index i in each describes one DAILYMARGIN update. Every add
				// site appends to all six together.
				var laFirmnumber = new System.Collections.Generic.List<string>();
				var laExchangecode = new System.Collections.Generic.List<string>();
				var laCpid = new System.Collections.Generic.List<string>();
				var laDailymargindate = new System.Collections.Generic.List<DateTime>();
				var laInterclearingvarhold = new System.Collections.Generic.List<double>();
				var laRecordnumber = new System.Collections.Generic.List<int>();

				DataTable ltblSpantobelevied = new DataTable(); 
				// The condition 1=2 is never true, so Fill returns no rows and only creates the
				// column layout. The CASE expressions split VARMARGINHOLD into spanmargin when ELR
				// is positive and ELM when ELR is zero or null.
				lcSql = "Select dailymarginsessionno,recordchangeid, FIRMNUMBER,";
				lcSql += "case when nvl(ELR,0)>0 then VARMARGINHOLD else 0 End as spanmargin,case when nvl(ELR,0)=0 then VARMARGINHOLD else 0 End as ELM,";
				lcSql += "EXCHANGECODE,SCRIPCODE,SERIESCATEGORYCODE,PARTYCLASSIFICATI,";
				lcSql += "ORIGINALPRICE,VARMARGINHOLD,ADDMARGINHOLD,ELR,ADDSPREADAMT,TOTALAMTPAYABLE,DAILYMARGINDATE BUSINESSDATE,";
				lcSql += "CATEGORY,BOOKTYPECODE,CPID,RECORDNUMBER,CLEARINGEXPOSUREMARGIN";
				lcSql += " from DAILYMARGIN WHERE BUSINESSLINECODE IN(1,2)";
				lcSql += " and 1=2";
				lcSql += " order by 1";

				loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(ltblSpantobelevied);

				DataTable ltblCurrentsettlementmargin = new DataTable();
				// Another empty, schema-only table. It records which CPIDs already have a margin
				// row in this run and is never written to the database.
				lcSql = "Select dailymarginsessionno, FIRMNUMBER,";
				lcSql += "EXCHANGECODE,SCRIPCODE,SERIESCATEGORYCODE,PARTYCLASSIFICATI,";
				lcSql += "CATEGORY,BOOKTYPECODE,CPID,RECORDNUMBER,CLEARINGEXPOSUREMARGIN";
				lcSql += ",ORIGINALPRICE,DAILYMARGINDATE";
				lcSql += ",recordchangeid";
				lcSql += " from DAILYMARGIN WHERE BUSINESSLINECODE IN(1,2)";
				lcSql += " and 1=2";
				lcSql += " order by 1";

				loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
				loLdcommon.moDataadapter.Fill(ltblCurrentsettlementmargin);

				//Set primary key 
				ltblCurrentsettlementmargin.PrimaryKey = new DataColumn[] { ltblCurrentsettlementmargin.Columns["CPID"] };

				// Receives the parsed file lines; its columns come from the schema-only query
				// below.
				DataTable ltblExchangemarginfile = new DataTable();

				// Only the two listed operations read the file. For any other value the file table
				// stays empty, both loops below add nothing, and the run only bumps IMPORTCOUNTER,
				// commits and returns true. A null operation throws on Trim and ends in the catch
				// block.
				switch (tcExchangeOperation.Trim()) {
					case "IMPORTSPANEL":
					case "IMPORTSPANNOMARGIN":
						lcSql = string.Empty;
						lcSql = "Select A.BUSINESSDATE, A.CLIENT, A.OUTSTANDINGPOSITION,";
						lcSql += " A.MARGIN, B.credittousercode UNIQUECLIENTCODE";
						lcSql += " from FO_SPANMARGIN_IMPORT A LEFT OUTER JOIN CUSTODIANCUSTODIANCROSSREF B ";
						lcSql += " ON A.POSTUSERCODE=B.USERCODE";
						lcSql += " where B.credittousertype=1 and A.USERTYPECODE IN(2,4)";
						lcSql += " and 1=2";
						lcSql += " order by 1";
						loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
						loLdcommon.moDataadapter.Fill(ltblExchangemarginfile);
						// Lines are read until Peek reports end of stream. lirecordcounter counts
						// lines read and ljimportcount counts rows added; every line is either
						// added or aborts the import, so both counts are equal when the loop ends.
						loStreamreader = File.OpenText(tcExchmarginfile); int lirecordcounter = 0; int ljimportcount = 0;
						while (loStreamreader.Peek() != -1) {
							string[] lastring = loStreamreader.ReadLine().Split(',');
							lirecordcounter++;
							// A blank line splits into one element and fails this check, as does
							// any line with a comma inside a field.
							if (lastring.Length != 4) { //Each row must have exactly 4 comma separated columns
								loStreamreader.Close(); loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " + tcExchangecode.Trim() + ".  Incorrect file format";
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
								ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltblCurrentsettlementmargin?.Dispose(); ltblCurrentsettlementmargin = null;
								ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
								ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
								ltblOutstandingposition?.Dispose(); ltblOutstandingposition = null; lcSql = null; return false;
							}
							DataRow ldrExchmarginimport = ltblExchangemarginfile.NewRow();
							// The date is parsed with the current culture. A field that is not a
							// date, such as a header line, throws FormatException and goes to the
							// catch block. The comparison includes the time of day, so a
							// transaction date with a time part never matches a date-only field.
							if (Convert.ToDateTime(lastring[0]) != tdTransactiondate) {
								loStreamreader.Close(); loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " 
									+ tcExchangecode.Trim() + ".  File has data for different date. Expecting date : " + tdTransactiondate.ToString();
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
								ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltblCurrentsettlementmargin?.Dispose(); ltblCurrentsettlementmargin = null;
								ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null;
								ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
								ltblOutstandingposition?.Dispose(); ltblOutstandingposition = null; lcSql = null; return false;
							}
							string lcOutstandingposition = lastring[2];
							ldrExchmarginimport["BUSINESSDATE"] = lastring[0]; ldrExchmarginimport["CLIENT"] = lastring[1];
							double lnOutstandingposition;
							// Column 2, the outstanding position, is checked as a number here;
							// column 3 is the margin.
							if (double.TryParse(lcOutstandingposition, out lnOutstandingposition)) {
								ldrExchmarginimport["OUTSTANDINGPOSITION"] = Convert.ToDouble(lcOutstandingposition);
							} else { loStreamreader.Close(); 
								// The message quotes the client column, not the amount that failed
								// to parse.
								loLdcommon.gcErrormessage = "Error in exchange margin upload file for exchange " + tcExchangecode.Trim() + ". Error reading amount  '" + lastring[1] + "' in line";
								if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } 
								return false;
							}
							ldrExchmarginimport["MARGIN"] = lastring[3];
							// A custodian hit replaces the file's client code with that
							// custodian's Cpid; otherwise the file code itself becomes
							// UNIQUECLIENTCODE.
							DataRow ldrCustodian = ltblCustodian.Rows.Find(new object[] { tcExchangecode, lastring[1] });
							if (ldrCustodian != null) { ldrExchmarginimport["UNIQUECLIENTCODE"] = ldrCustodian["Cpid"]; } else { ldrExchmarginimport["UNIQUECLIENTCODE"] = lastring[1]; }
							ljimportcount++; ltblExchangemarginfile.Rows.Add(ldrExchmarginimport);
						}
						// The file statistics are written before the database transaction starts.
						// This records the lines read, lines imported, file size in bytes and last
						// write time.
						loLdcommon.setUserImportFilesstat(tdTransactiondate,
							"FOMARGIN", tcMainFilename, tcExchangecode, tcBooktypecode,
							tnVallan, lirecordcounter, ljimportcount, (new FileInfo(tcExchmarginfile)).Length,System.IO.File.GetLastWriteTime(tcExchmarginfile), 
							0, 0.00);
						break;
				}

				if (loStreamreader != null) { loStreamreader.Close(); }

				// Only clients found in the old-client-code map produce output. File lines whose
				// code is not found there are skipped without an error.
				for (int ljCounter = 0; ljCounter <= ltblExchangemarginfile.Rows.Count - 1; ljCounter++) {
					//Clients without a margin row for the day get one from the account holder master
					string lcSingleClientcodetofindincustodian = Convert.ToString(ltblExchangemarginfile.Rows[ljCounter]["UNIQUECLIENTCODE"]);
					lcUniqueclientcode = lcSingleClientcodetofindincustodian; //for error log

					// The check is against CPIDs added so far in this run, while the lookup below
					// is keyed on Oldclientcode. A repeated file code is skipped only when it
					// equals the CPID added for it. If two different codes map to one CPID,
					// Rows.Add throws ConstraintException on the CPID key and the import ends in
					// the catch block.
					if (ltblCurrentsettlementmargin.Rows.Find(new object[] { lcSingleClientcodetofindincustodian }) == null) {//no margin row for this client yet
						DataRow ldrAccountholderdetailsforclientcodenotincustodian = ltblOldclientcodetotable.Rows.Find(new object[] { lcSingleClientcodetofindincustodian });
						if (ldrAccountholderdetailsforclientcodenotincustodian != null) {
							//Copy data from account holder master to add the client margin row
							DataRow ldrCustodyinsert = ltblCurrentsettlementmargin.NewRow();
							ldrCustodyinsert["EXCHANGECODE"] = tcExchangecode;
							ldrCustodyinsert["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"];
							ldrCustodyinsert["DAILYMARGINDATE"] = tdTransactiondate;
							ldrCustodyinsert["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"];
							ldrCustodyinsert["RECORDCHANGEID"] = ldrAccountholderdetailsforclientcodenotincustodian["RECORDCHANGEID"];
							ldrCustodyinsert["RECORDNUMBER"] = 0;
							ltblCurrentsettlementmargin.Rows.Add(ldrCustodyinsert);
							// One output row and one list entry are made per X position, and each
							// carries the full file margin. For example, a client with three such
							// rows and a margin of 500 yields three entries of 500. The update
							// then sets the same CPID and date to 500 three times.
							DataRow[] laXpositionrows = ltblOutstandingposition.Select("CPID='" + Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]) + "' and SEGMENTINDICATOR IN(4,8)");//4 ANd 8 are X posn
							if (laXpositionrows.Length > 0) { //Have any X position on the nselc table
								double lnDummynetqty = 0.00;
								for (int ljCounter1 = 0; ljCounter1 <= laXpositionrows.Length - 1; ljCounter1++) {
									lnDummynetqty = lnDummynetqty + Convert.ToDouble(laXpositionrows[ljCounter1]["Netquantity"]);
								}
								for (int ljCounter1 = 0; ljCounter1 <= laXpositionrows.Length - 1; ljCounter1++) {
									DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
									ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
									ldrpositiontoimport["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"];
									ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
									ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"];
									ldrpositiontoimport["RECORDNUMBER"] = laXpositionrows[ljCounter1]["RECORDNUMBER"];
									ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
									laFirmnumber.Add(loLdcommon.gcFirmnumber);	
									laExchangecode.Add(tcExchangecode);
									laCpid.Add(Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]));
									laDailymargindate.Add(tdTransactiondate);
									laInterclearingvarhold.Add(Convert.ToDouble(ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"]));
									laRecordnumber.Add(Convert.ToInt32(laXpositionrows[ljCounter1]["RECORDNUMBER"]));
								}
							} else { //Have No X position in the nselc table
								// A client with no X position still gets exactly one output row
								// and list entry, with RECORDNUMBER 0.
								DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
								ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
								ldrpositiontoimport["CPID"] = ldrAccountholderdetailsforclientcodenotincustodian["CPID"]; ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
								ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = ltblExchangemarginfile.Rows[ljCounter]["MARGIN"]; ldrpositiontoimport["RECORDNUMBER"] = 0;
								ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
								laFirmnumber.Add(loLdcommon.gcFirmnumber);	laExchangecode.Add(tcExchangecode);
								laCpid.Add(Convert.ToString(ldrAccountholderdetailsforclientcodenotincustodian["CPID"]));
								laDailymargindate.Add(tdTransactiondate);
								laInterclearingvarhold.Add(Convert.ToDouble(ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"]));
								laRecordnumber.Add(0);
							}
						}
					}
				}

				if (tcExchangeOperation.Trim() == "IMPORTSPANEL" || tcExchangeOperation.Trim() == "IMPORTSPANNOMARGIN") {
					// The reverse step runs only when tnApplyreversemargin is exactly 1, and only
					// for the two import operations.
					if (tnApplyreversemargin == 1) {
						// Every client with profile type 20 and no margin row yet gets one row whose
						// margin is the total of all file margins, for example lines of 100 and 250
						// give 350 to each such client.
						for (int ljCounter = 0; ljCounter < ltblOldclientcodetotable.Rows.Count; ljCounter++) {//check all clients in account holder party master
							if (Convert.ToString(ltblOldclientcodetotable.Rows[ljCounter]["PARTYPROFILETYPECODE"]) == "20" && ltblCurrentsettlementmargin.Rows.Find(new object[] { ltblOldclientcodetotable.Rows[ljCounter]["CPID"] }) == null) {
								double lnTotaltoreverse = 0.00;
								for (int ljCounter1 = 0; ljCounter1 <= ltblExchangemarginfile.Rows.Count - 1; ljCounter1++) { lnTotaltoreverse = lnTotaltoreverse + Convert.ToDouble(ltblExchangemarginfile.Rows[ljCounter1]["MARGIN"]); }//Find total amt to reverse
								DataRow ldrmarginallocatetocustodian = ltblCurrentsettlementmargin.NewRow();
								ldrmarginallocatetocustodian["EXCHANGECODE"] = tcExchangecode;
								ldrmarginallocatetocustodian["CPID"] = ltblOldclientcodetotable.Rows[ljCounter]["CPID"];
								ldrmarginallocatetocustodian["CLEARINGEXPOSUREMARGIN"] = lnTotaltoreverse;
								ldrmarginallocatetocustodian["DAILYMARGINDATE"] = tdTransactiondate;
								ldrmarginallocatetocustodian["RECORDCHANGEID"] = ltblOldclientcodetotable.Rows[ljCounter]["RECORDCHANGEID"];
								ldrmarginallocatetocustodian["RECORDNUMBER"] = 0;
								ltblCurrentsettlementmargin.Rows.Add(ldrmarginallocatetocustodian);
								DataRow ldrpositiontoimport = ltblSpantobelevied.NewRow();
								ldrpositiontoimport["FIRMNUMBER"] = loLdcommon.gcFirmnumber; ldrpositiontoimport["EXCHANGECODE"] = tcExchangecode;
								ldrpositiontoimport["CPID"] = ltblOldclientcodetotable.Rows[ljCounter]["CPID"]; ldrpositiontoimport["BUSINESSDATE"] = tdTransactiondate;
								ldrpositiontoimport["CLEARINGEXPOSUREMARGIN"] = lnTotaltoreverse; ldrpositiontoimport["RECORDNUMBER"] = 0;
								ltblSpantobelevied.Rows.Add(ldrpositiontoimport);
								laFirmnumber.Add(loLdcommon.gcFirmnumber); laExchangecode.Add(tcExchangecode);
								laCpid.Add(Convert.ToString(ltblOldclientcodetotable.Rows[ljCounter]["CPID"]));
								laDailymargindate.Add(tdTransactiondate);
								laInterclearingvarhold.Add(lnTotaltoreverse);
								laRecordnumber.Add(0);
							}
						}
					}
				}

				// The transaction starts only after all file and lookup work has finished, so
				// every failure before this point leaves the database untouched apart from the
				// file statistics call.
				loOraclecommand.CommandType = System.Data.CommandType.Text;
				// Start a local transaction with read committed isolation level
				loOracletransaction = loLdcommon.gcConn.BeginTransaction();
				// Assign transaction object for a pending local transaction
				loOraclecommand.Transaction = loOracletransaction;
				// The counter is raised on every existing import row for this firm, exchange and
				// date. Before BindByName is set, ODP.NET binds parameters by position, so the add
				// order matches the placeholder order.
				loOraclecommand.CommandText = "UPDATE FO_SPANMARGIN_IMPORT SET IMPORTCOUNTER=IMPORTCOUNTER+1";
				loOraclecommand.CommandText += "  WHERE FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchcode AND BUSINESSDATE=:tdSettdt";

				loOraclecommand.Parameters.Clear();
				loOraclecommand.Parameters.Add("tcFirmnumber", loLdcommon.gcFirmnumber);
				loOraclecommand.Parameters.Add("tcExchcode", tcExchangecode);
				loOraclecommand.Parameters.Add("tdSettdt", tdTransactiondate);
				loOraclecommand.ExecuteNonQuery();

				// With no collected entries the DAILYMARGIN update is skipped, and only the
				// counter change is committed.
				if (laFirmnumber.Count > 0) {
					lcSql = string.Empty;
					// This is an UPDATE only. A CPID and date pair with no existing DAILYMARGIN
					// row changes nothing, and no row is inserted. laRecordnumber is not bound to
					// this statement.
					lcSql = "UPDATE DAILYMARGIN SET interclearingvarhold=:tninterclearingvarhold";
					lcSql += " WHERE FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchcode";
					lcSql += " AND CPID=:tcCpid AND DAILYMARGINDATE=:tdSettdt";
					loOraclecommand.CommandText = lcSql;
					loOraclecommand.CommandType = System.Data.CommandType.Text;
					loOraclecommand.BindByName = true;
					// Array binding runs the UPDATE once per list element, so every bound array
					// must have the same length as laFirmnumber; the lists are filled
					// together for that reason.
					loOraclecommand.ArrayBindCount = laFirmnumber.Count;

					// The Char sizes fix the bound width for firm number, exchange code and CPID.
					// The date parameter takes the default input direction.
					OracleParameter loFirmnumber = new OracleParameter("tcFirmnumber", OracleDbType.Char, 10, ParameterDirection.Input);
					OracleParameter loExchangecode = new OracleParameter("tcExchcode", OracleDbType.Char, 4, ParameterDirection.Input);
					OracleParameter loCpid = new OracleParameter("tcCpid", OracleDbType.Char, 10, ParameterDirection.Input);
					OracleParameter loDailymargindate = new OracleParameter("tdSettdt", OracleDbType.Date);
					OracleParameter loInterclearingvarhold = new OracleParameter("tninterclearingvarhold", OracleDbType.Double, 1, ParameterDirection.Input);
					loFirmnumber.Value = laFirmnumber.ToArray();
					loExchangecode.Value = laExchangecode.ToArray();
					loCpid.Value = laCpid.ToArray();
					loDailymargindate.Value = laDailymargindate.ToArray();
					loInterclearingvarhold.Value = laInterclearingvarhold.ToArray();
					loOraclecommand.Parameters.Clear();
					loOraclecommand.Parameters.Add(loFirmnumber);
					loOraclecommand.Parameters.Add(loExchangecode);
					loOraclecommand.Parameters.Add(loCpid);
					loOraclecommand.Parameters.Add(loDailymargindate);
					loOraclecommand.Parameters.Add(loInterclearingvarhold);
					// The single call executes the statement ArrayBindCount times inside the open
					// transaction, one execution per index of the bound arrays.
					loOraclecommand.ExecuteNonQuery();
					loFirmnumber?.Dispose(); loExchangecode?.Dispose(); loCpid?.Dispose();
					loDailymargindate?.Dispose(); loInterclearingvarhold?.Dispose();
					loFirmnumber = null; loExchangecode = null; loCpid = null;
					loDailymargindate = null; loInterclearingvarhold = null;
				}

				#region "Supersedes requirement"

				//Commit the transaction
				loOracletransaction.Commit();
				loOraclecommand.Parameters.Clear();
				loOracletransaction?.Dispose(); loOracletransaction = null;
				loOraclecommand?.Dispose(); loOraclecommand = null;
				// The caller receives the rows built for clients found in the old-client-code map,
				// with firm, exchange, CPID, date, margin and record number filled. The other
				// columns stay empty.
				tblSpantobelevied = ltblSpantobelevied;

				#endregion

				laFirmnumber?.Clear(); laExchangecode?.Clear(); laCpid?.Clear(); laDailymargindate?.Clear();
				laInterclearingvarhold?.Clear(); laRecordnumber?.Clear();
				laFirmnumber = null; laExchangecode = null; laCpid = null; laDailymargindate = null;
				laInterclearingvarhold = null; laRecordnumber = null;

				ltblSpantobelevied?.Dispose(); ltblSpantobelevied = null; ltblCurrentsettlementmargin?.Dispose(); ltblCurrentsettlementmargin = null;

				ltblCustodian?.Dispose(); ltblCustodian = null; ltblSettlementmaster?.Dispose(); ltblSettlementmaster = null; ltblOldclientcodetotable?.Dispose(); ltblOldclientcodetotable = null; loStreamreader?.Dispose(); loStreamreader = null;
				ltblOutstandingposition?.Dispose(); ltblOutstandingposition = null; lcSql = null;

				// The connection is closed here, and the finally block then disposes it and clears
				// gcConn.
				if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
				return true;

			} catch (Exception loException) {
				int lnLinenumber = 0; if (System.Text.RegularExpressions.Regex.IsMatch(loException.StackTrace, @":line \d+$")) {
					// Takes the text after the last ":line", the number of this method's frame.
					if (System.Text.RegularExpressions.Regex.Match(loException.StackTrace, @":line \d+$").Index > 0) { lnLinenumber = Convert.ToInt32(loException.StackTrace.Substring(loException.StackTrace.LastIndexOf(":line") + 6)); }
				}
				// The method name comes from reflection at run time and is included with the line
				// number in the message shown to the caller.
				loLdcommon.gcErrormessage = "Error : " + loException.Message + System.Environment.NewLine + "Module Name : " + System.Reflection.MethodBase.GetCurrentMethod().Name + "    Line : " + lnLinenumber.ToString();
				// The log entry pairs the last SQL text held in lcSql with the last client code
				// reached by the matching loop, which narrows down the failing row.
				loLdcommon.WriteToErrorLog("FO_SPANMARGIN",loException.StackTrace, loLdcommon.gcErrormessage,loLdcommon.gcFirmnumber,loLdcommon.gcUserid, lcSql + " : " + lcUniqueclientcode);
				if (loStreamreader != null) { loStreamreader.Close(); } loStreamreader?.Dispose(); loStreamreader = null;
				// Rollback is tried only when a transaction was begun and still reports a
				// connection. Failures before BeginTransaction skip it.
				if (loOracletransaction?.Connection != null) { loOracletransaction.Rollback(); } 
				if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
				return false;
			} finally {
				// These calls run on every exit, including the early returns inside the try block.
				// loLdcommon therefore never keeps the data adapter or the connection after this
				// method.
				loLdcommon.moDataadapter?.Dispose(); loLdcommon.moDataadapter = null; loLdcommon.gcConn?.Dispose(); loLdcommon.gcConn = null;
			}
		}
	}
}
