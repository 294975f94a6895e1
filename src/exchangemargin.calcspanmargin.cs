/*
 * Computes SPAN margin for one exchange, book type and Vallan on a transaction date and stores it
 * inside one Oracle transaction on loLdcommon's connection. Two XML files supply client-level SPAN
 * totals and client/scrip SPAN rows. Settlement, client and open-position data come from loaders
 * that signal success by leaving gcErrormessage starting with "OK". Per-client margins are spread
 * over open positions by net quantity, reduced by collateral benefit when asked, and scaled into
 * parallel column lists. After earlier rows for the date are deleted, those lists are array-bound
 * into inserts. The connection is disposed on every exit from the try block, so each call needs a
 * freshly opened one.
 */
#region "Namespace Import"
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.IO;
using Ldcommon;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using System.Reflection;
using Ldmasters;
using LdAddon;
#endregion

namespace spanmargin
{
    public partial class exchangemargin : BLL.BllDisposable
    {
        /// <summary>
        /// Returns true only after the commit. On failure it returns false, normally with
        /// gcErrormessage describing the cause; a failed lock check returns false without setting a
        /// message here. tnOnlystorespan 1 skips the span-margin, benefit and collateral-posting
        /// deletes and the span and posting inserts, but still rewrites client/scrip SPAN rows and
        /// inserts benefit rows. tnApplyreversemargin, tnBenmargincredit and tnScripvarmargin act
        /// only when equal to 1. tnExtramargin is a percentage added to SPAN for clients whose
        /// SBMCODE is "1".
        /// </summary>
        public bool SaveCalcspanexchangemargin(Ldcommon.ldclasslibrary loLdcommon, string tcExchangecode, string tcBooktypecode, int tnVallan, string tcExchangeOperation, DateTime tdTransactiondate, string tcClientspanxmlfile, string tcClientscripspanxmlfile, int tnDatasessionid, double tnExtramargin, int tnApplyreversemargin, int tnScripvarmargin, int tnBenmargincredit, out DataTable tblCollateralused, out DataTable tblSpantobelevied, LdAddon.ldclasslibrary loLdAddon, Ldmasters.ldclasslibrary loLdmasters,int tnIncludemtmmargin,int tnOnlystorespan)
        {
            // Both outputs start null, so every false return leaves them null. They are filled
            // only after the commit succeeds, from copies of the working tables.
            tblSpantobelevied = null;
            tblCollateralused = null;
            // The caller must pass an open connection. This check and the 64-bit check below
            // return before the try block, so the finally that disposes the connection does not
            // run on these two paths.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "Database connection is closed. Cannot proceed with the operation.";
                return false;
            }

            // On a 64-bit operating system the process must also be 64-bit, or the connection is
            // closed and the call fails before any work. A 32-bit operating system passes this
            // check untouched.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!(Environment.Is64BitProcess))
                {
                    loLdcommon.gcErrormessage = "JAVA64BITVERSION Alert : Please use Java 64 bit version only. ";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
            }

            string lcSql = string.Empty;
            string lcClientcode = string.Empty;

            // The transaction starts before the try block and covers every delete and insert
            // issued through loCmd below. The data-adapter reads use the connection directly.
            // Nothing written here becomes permanent until the commit near the end of the try.
            OracleTransaction loTran = loLdcommon.gcConn.BeginTransaction();
            OracleCommand loCmd = loLdcommon.gcConn.CreateCommand();
            loCmd.Transaction = loTran;
            StreamReader loStreamreader = null;
            DataTable curSettlementmaster;
            int li_Settlementnumber;
            DateTime ld_Settlementdate;
            DataTable curCustodianmaster;
            DataTable loClientmaster;
            DataTable tmpclfilepositiontable;
            DataTable curClientspansfile;
            // The li_ lists are the columns of the CLIENTSPANMARGIN insert. Index i across all ten
            // lists is one row, so every branch that adds to one list adds to all of them. The
            // array-bind count is then taken from any one list.
            List<string> li_Firmnumbercol=new List<string>();
            List<string> li_Exchangecodecol = new List<string>();
            List<string> li_Clientcodecol = new List<string>();
            List<DateTime> li_Datecol = new List<DateTime>();
            List<double> li_Spanmarginvalue = new List<double>();
            List<double> li_Exchangemarginvalue = new List<double>();
            List<int> li_Assetcategory = new List<int>();
            List<double> li_Activecontracts = new List<double>();
            List<double> li_Originalmarginvalue = new List<double>();
            List<double> li_Additionalmarginvalue = new List<double>();

            // Columns of the CLIENTSCRIPSPANMARGIN insert, with one entry per row of the
            // client/scrip XML file and nothing else.
            List<string> FirmnumberColList = new List<string>();
            List<string> ExchangecodeColList = new List<string>();
            List<string> ClientcodeColList = new List<string>();
            List<string> ScripcodeColList = new List<string>();
            List<DateTime> DateColList = new List<DateTime>();
            List<double> SpanmarginvalueColList = new List<double>();
            List<double> ExchangemarginvalueColList = new List<double>();
            List<string> ExpirydateColList = new List<string>();

            DataTable curSpantobelevied;
            DataTable curClientscripspantobelevied;
            DateTime prevvalmargindate;


            // Columns of the BENEFITMARGIN insert, with one entry per client credited with a
            // collateral benefit in the collateral loop.
            List<string> li_Firmnumbercol2=new List<string>();
            List<string> li_Exchangecodecol2=new List<string>();
            List<string> li_Clientcodecol2=new List<string>();
            List<DateTime> li_Datecol2=new List<DateTime>();
            List<double> li_Benefitmarginvalue2=new List<double>();
            List<int> li_Customervarmargin2=new List<int>();

            // Columns of COLLATERALPOSTING rows with POSTINGTYPE 40. Every posting added here has
            // a partner added to the 41 lists in the same step, so the two sets always grow by the
            // same count.
            List<string> FirmnumberColList40=new List<string>();
            List<double> MarginspanpercentageColList40=new List<double>();
            List<double> CollmarginpercentageColList40=new List<double>();
            List<string> ExchangecodeColList40=new List<string>();
            List<string> BooktypecodeColList40=new List<string>();
            List<int> VallanColList40=new List<int>();
            List<DateTime> DateColList40=new List<DateTime>();
            List<string> CollcategoryColList40=new List<string>();
            List<string> ClientcodeColList40=new List<string>();
            List<double> MultiplierColList40=new List<double>();
            List<string> CollateraltypeColList40=new List<string>();
            List<double> MarginvalueColList40=new List<double>();
            List<double> AvailmarginvalueColList40=new List<double>();
            List<string> SegmentcodeColList40=new List<string>();
            List<string> SeriescodeColList40=new List<string>();
            List<string> ClientgroupColList40=new List<string>();
            List<int> AssetcategoryColList40=new List<int>();
            List<double> ExcessmarginColList40=new List<double>();

            // Columns of POSTINGTYPE 41, laid out exactly like the 40 lists so that both inserts
            // can share one statement shape and one set of parameter objects.
            List<string> FirmnumberColList41 = new List<string>();
            List<double> MarginspanpercentageColList41 = new List<double>();
            List<double> CollmarginpercentageColList41 = new List<double>();
            List<string> ExchangecodeColList41 = new List<string>();
            List<string> BooktypecodeColList41 = new List<string>();
            List<int> VallanColList41 = new List<int>();
            List<DateTime> DateColList41 = new List<DateTime>();
            List<string> CollcategoryColList41 = new List<string>();
            List<string> ClientcodeColList41 = new List<string>();
            List<double> MultiplierColList41 = new List<double>();
            List<string> CollateraltypeColList41 = new List<string>();
            List<double> MarginvalueColList41 = new List<double>();
            List<double> AvailmarginvalueColList41 = new List<double>();
            List<string> SegmentcodeColList41 = new List<string>();
            List<string> SeriescodeColList41 = new List<string>();
            List<string> ClientgroupColList41 = new List<string>();
            List<int> AssetcategoryColList41 = new List<int>();
            List<double> ExcessmarginColList41 = new List<double>();


            // These parameter objects are shared by several array-bound inserts. Each insert
            // reassigns their Value arrays before executing, so the values left over from one
            // insert never carry into the next.
            OracleParameter loFirmnumbercol;
            OracleParameter loExchangecodecol;
            OracleParameter loClientcodecol;
            OracleParameter loDatecol;
            OracleParameter loCustomervarmargin;
            OracleParameter loActivecontracts;

            bool llSuccess;


            // Every step from here to the commit runs inside this try. Any exception sets
            // gcErrormessage, rolls the transaction back and closes the connection in the catch
            // block.
            try
            {

                ////checking and Opening input files

                if (string.IsNullOrEmpty(tcClientspanxmlfile))
                {
                    // Both XML paths must be non-empty and name existing files. Each failure
                    // closes the connection and returns false with its own message, before
                    // anything is read or written.
                    loLdcommon.gcErrormessage = "Clientspanxmlfile is empty. Aborting Operation.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
                else if (File.Exists(tcClientspanxmlfile) != true)
                {
                    loLdcommon.gcErrormessage = "Clientspanxmlfile " + tcClientspanxmlfile + " doesn't exists. Aborting Operation.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

                if (string.IsNullOrEmpty(tcClientscripspanxmlfile))
                {
                    loLdcommon.gcErrormessage = "tcClientscripspanxmlfile is empty. Aborting Operation.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
                else if (File.Exists(tcClientscripspanxmlfile) != true)
                {
                    loLdcommon.gcErrormessage = "Clientspanxmlfile " + tcClientscripspanxmlfile + " doesn't exists. Aborting Operation.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }

                curSettlementmaster = new DataTable();
                // The first lookup passes settlement number -1 with the transaction date, and only
                // its first row's SETTLMENTNO is used. The second lookup, made with that number,
                // supplies SETTLMENTDATE.
                curSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 6, tcExchangecode, tcBooktypecode, -1, tdTransactiondate, loLdcommon);

                // Anything in gcErrormessage that does not start with "OK" aborts the run. A
                // message shorter than two characters makes Substring throw instead, and the catch
                // block then rolls back and returns false.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    return false;
                }

                if (curSettlementmaster.Rows.Count == 0)
                {
                    // An empty settlement result counts as failure. Its message names the exchange
                    // and the transaction date.
                    loLdcommon.gcErrormessage = "No Settlements to Process For this Exchange " + tcExchangecode.Trim() + " and Transaction date " + tdTransactiondate.ToString();
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    return false;
                }

                // The run goes on only when checklockstatus returns 1 for this exchange, book type
                // and settlement. Any other result returns false with whatever message the lock
                // check left, and the finally still disposes the connection.
                if (loLdcommon.checklockstatus("Initialize SPAN Margin On Clientcode", tcExchangecode, tcBooktypecode, Convert.ToInt32(curSettlementmaster.Rows[0]["SETTLMENTNO"]), "", tdTransactiondate, false) != 1)
                {
                    return false;
                }

                // The settlement number drives the second settlement lookup, the VALLAN filter of
                // the posting deletes, and the Vallan of every settlement-dated posting built
                // below.
                li_Settlementnumber = Convert.ToInt32(curSettlementmaster.Rows[0]["SETTLMENTNO"]);

                curSettlementmaster.Clear();
                curSettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, 5, tcExchangecode, tcBooktypecode, li_Settlementnumber, tdTransactiondate, loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    return false;
                }

                if (curSettlementmaster.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No Settlements to Process For this Exchange:" + tcExchangecode.Trim() + " and SettlementNumber:" + li_Settlementnumber.ToString();
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    return false;
                }

                // ld_Settlementdate is the date stamped on the settlement-dated half of each
                // collateral posting pair built further down.
                ld_Settlementdate = Convert.ToDateTime(curSettlementmaster.Rows[0]["SETTLMENTDATE"]);


                ////Reading Custodian Master - Start
                curCustodianmaster = new DataTable();

                int lnUsercategorycode = 1;
                curCustodianmaster = loLdmasters.getCustodianmaster(lnUsercategorycode, tnDatasessionid, "", "", "", loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    curCustodianmaster?.Dispose();
                    curCustodianmaster = null;
                    return false;
                }
                // The composite key on EXCHANGECODE and CPID throws if the custodian master returns
                // duplicate pairs. That exception rolls the run back.
                curCustodianmaster.PrimaryKey = new DataColumn[] { curCustodianmaster.Columns["EXCHANGECODE"], curCustodianmaster.Columns["CPID"] };


                ////Reading Custodian Master - End



                ////Reading Client Master - Start
                loClientmaster = new DataTable();
                // Mode 17 supplies the client columns this method reads: CLICODE, SBMCODE,
                // ACTIVECONTRACTS, LOSSMARGINTODELIVERY and CLIENTGROUP.
                loClientmaster = getClientlisttable(17, loLdcommon, "", "", "");

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    curCustodianmaster?.Dispose();
                    curCustodianmaster = null;
                    loClientmaster?.Dispose();
                    loClientmaster = null;
                    return false;
                }

                // The CLICODE key lets the loops below fetch a client with Rows.Find. A duplicate
                // client code in the list throws here, and the whole run rolls back.
                loClientmaster.PrimaryKey = new DataColumn[] { loClientmaster.Columns["CLICODE"] };

                ////Reading Client Master - End


                ////Client File Position Masters - Start
                tmpclfilepositiontable = new DataTable();
                tranpluspos.tranposplus loNetposplus = new tranpluspos.tranposplus();

                string lctransactiondatefromto = string.Empty;
                string lctransactiondaterange = string.Empty;
                string lcsegindicator = string.Empty;
                string lcordertype = string.Empty;
                string lcbuysellindicator = string.Empty;
                string lctradeaccounttype = string.Empty;
                string lcuniqueclientcode = string.Empty;
                string lcprogeneric = string.Empty;

                // Mode 7 returns outstanding positions filtered to this exchange, book type and
                // Vallan, with single quotes in the exchange and book type doubled before
                // splicing. The rows supply CLICODE, NPLTRADEQTY and ASSETCATEGORY, which are used
                // twice below to spread a client's margin over its positions.
                tmpclfilepositiontable = loNetposplus.cashplusfonetoutstandingposition(7, lctransactiondatefromto, lctransactiondaterange, lcsegindicator, lcordertype, lcbuysellindicator, lctradeaccounttype, lcuniqueclientcode, " WHERE instrumentmaster.exchangecode='" + (tcExchangecode ?? string.Empty).Replace("'", "''") + "' and instrumentmaster.booktypecode='" + (tcBooktypecode ?? string.Empty).Replace("'", "''") + "' and outstandingposition.VALLAN='" + tnVallan + "' ", loLdcommon, lcprogeneric, true, false, false);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    tmpclfilepositiontable?.Dispose();
                    tmpclfilepositiontable = null;
                    curSettlementmaster?.Dispose();
                    curSettlementmaster = null;
                    curCustodianmaster?.Dispose();
                    curCustodianmaster = null;
                    loClientmaster?.Dispose();
                    loClientmaster = null;
                    return false;
                }

                ////Client File Position Masters - End

                ////Globale Variable Initialization  - Start

                li_Firmnumbercol = new List<string>();
                li_Exchangecodecol = new List<string>();
                li_Clientcodecol = new List<string>();
                li_Datecol = new List<DateTime>();
                li_Spanmarginvalue = new List<double>();
                li_Exchangemarginvalue = new List<double>();
                li_Assetcategory = new List<int>();
                li_Activecontracts = new List<double>();
                li_Originalmarginvalue = new List<double>();
                li_Additionalmarginvalue = new List<double>();

                FirmnumberColList = new List<string>();
                ExchangecodeColList = new List<string>();
                ClientcodeColList = new List<string>();
                ScripcodeColList = new List<string>();
                DateColList = new List<DateTime>();
                SpanmarginvalueColList = new List<double>();
                ExchangemarginvalueColList = new List<double>();
                ExpirydateColList = new List<string>();
                ////Globale Variable Initialization  - End

                curClientspansfile = new DataTable();
                curClientspansfile.ReadXml(tcClientspanxmlfile);
                curClientspansfile.PrimaryKey = new DataColumn[] { curClientspansfile.Columns["CLICODE"] };
                ////starting reading clienttable
                var curClientspanscrip = new DataTable();
                // The client/scrip file has no key. Every row, duplicates included, becomes one
                // CLIENTSCRIPSPANMARGIN row.
                curClientspanscrip.ReadXml(tcClientscripspanxmlfile);

                for (int lnLoop0 = 0; lnLoop0 <= curClientspanscrip.Rows.Count - 1; lnLoop0++)
                {
                    // Firm and exchange are constant for the run, but they are repeated per row
                    // because each bind array needs one value for every inserted row.
                    FirmnumberColList.Add(loLdcommon.gcFirmnumber);
                    ExchangecodeColList.Add(tcExchangecode);
                    ClientcodeColList.Add(Convert.ToString(curClientspanscrip.Rows[lnLoop0]["CLICODE"]));
                    ScripcodeColList.Add(Convert.ToString(curClientspanscrip.Rows[lnLoop0]["SCRIP_CD"]));
                    // Formatting to dd-MMM-yyyy and parsing back drops the time of day, so scrip
                    // rows carry the date alone. Both the format and the parse use the current
                    // culture.
                    DateColList.Add(Convert.ToDateTime(tdTransactiondate.ToString("dd-MMM-yyyy")));
                    // Scrip MARGIN_VALUE and MARGIN_VAR are stored as read, with no extra margin
                    // and no sign change, unlike the client-level values computed below.
                    SpanmarginvalueColList.Add(Convert.ToDouble(curClientspanscrip.Rows[lnLoop0]["MARGIN_VALUE"]));
                    ExchangemarginvalueColList.Add(Convert.ToDouble(curClientspanscrip.Rows[lnLoop0]["MARGIN_VAR"]));
                    // EXPDATE is kept as text and later bound through a Char parameter of length
                    // 10.
                    ExpirydateColList.Add(Convert.ToString(curClientspanscrip.Rows[lnLoop0]["EXPDATE"]));
                }

                curSpantobelevied = new DataTable();

                // The query has no filter, so the table holds every stored CLIENTSPANMARGIN row.
                // Rows computed below are appended to it, and a copy of the whole table is
                // returned as tblSpantobelevied.
                lcSql = " Select * from SPANMARGIN.CLIENTSPANMARGIN ";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += " ";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(curSpantobelevied);

                curClientscripspantobelevied = new DataTable();

                // Stored SCRIPSPANMARGIN rows are loaded without a filter. This table is only read
                // and extended in memory; no statement below writes it back. It decides which
                // clients are skipped and feeds the collateral loop.
                lcSql = " Select * from SPANMARGIN.SCRIPSPANMARGIN ";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += "";
                lcSql += " ";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(curClientscripspantobelevied);
                // Setting the key makes a duplicate CLICODE among stored rows throw. It also
                // enables the Rows.Find lookups that skip clients already present.
                curClientscripspantobelevied.PrimaryKey = new DataColumn[] { curClientscripspantobelevied.Columns["CLICODE"] };

                int lnLoop = 0;
                string tcClicode;

                // A client in the SPAN file gets rows only when it has no scrip margin row yet and
                // exists in the client master. Any other client in the file produces nothing.
                for (; lnLoop <= curClientspansfile.Rows.Count - 1; lnLoop++)
                {

                    // lcClientcode keeps the client being processed so the error log can name it
                    // if a later step throws.
                    tcClicode = Convert.ToString(curClientspansfile.Rows[lnLoop]["CLICODE"]);
                    lcClientcode = tcClicode;

                    if (curClientscripspantobelevied.Rows.Find(new object[] { tcClicode }) == null)
                    {

                        var loClientrow = loClientmaster.Rows.Find(new object[] { tcClicode });
                        if (loClientrow != null)
                        {
                            // lnVarmargin is the absolute exchange (VAR) margin, and it is added only for
                            // clients whose SBMCODE is "1". For example, a MARGIN_VAR of -200
                            // gives lnVarmargin = 200; any other SBMCODE gives 0.
                            var lnVarmargin = Convert.ToString(loClientrow["SBMCODE"]) == "1" ? Math.Abs(Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"])) : 0;

                            // The new scrip row marks the client as handled and feeds the
                            // collateral loop. MUDRAREQD is 0, so that loop starts from
                            // SCRIP_MARGIN_VALUE itself.
                            DataRow loNClientScripRow = curClientscripspantobelevied.NewRow();
                            loNClientScripRow["EXCHANGECODE"] = tcExchangecode;
                            loNClientScripRow["CLICODE"] = loClientrow["CLICODE"];
                            // The scrip margin is SPAN plus the extra-margin percentage plus lnVarmargin,
                            // with the extras applied only when SBMCODE is "1". For example,
                            // MARGIN_VALUE 1000 with tnExtramargin 10 and lnVarmargin 200 gives 1000 + 100
                            // + 200 = 1300.
                            loNClientScripRow["SCRIP_MARGIN_VALUE"] = Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) + ((Convert.ToString(loClientrow["SBMCODE"]) == "1") ? (Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) * tnExtramargin / 100) : 0) + lnVarmargin;
                            loNClientScripRow["CALCDATE"] = tdTransactiondate;
                            loNClientScripRow["CUSTOMERVARMARGIN"] = 0;
                            loNClientScripRow["MUDRAREQD"] = 0;
                            // ACTIVECONTRACTS is copied from the client master here, while the
                            // span rows built below set theirs to 0.
                            loNClientScripRow["ACTIVECONTRACTS"] = loClientrow["ACTIVECONTRACTS"];
                            loNClientScripRow["ASSETCATEGORY"] = 0;
                            curClientscripspantobelevied.Rows.Add(loNClientScripRow);

                            // The client's open positions decide the split. With positions there
                            // is one span row per position; without them, one row covers the whole
                            // client.
                            var loPositionrows = tmpclfilepositiontable.Select("CLICODE='" + Convert.ToString(loClientrow["CLICODE"]) + "'");
                            if (loPositionrows.Length != 0)
                            {
                                // Totalnpltradeqty is the signed sum of the client's net
                                // quantities. It is the divisor for each position's share, so long
                                // and short positions offset each other.
                                double Totalnpltradeqty = 0;

                                // //'finding total net position

                                for (int il = 0; il <= loPositionrows.Length - 1; il++)
                                {
                                    Totalnpltradeqty += Convert.ToDouble(loPositionrows[il]["NPLTRADEQTY"]);
                                }

                                for (int ik = 0; ik <= loPositionrows.Length - 1; ik++)
                                {

                                    var loNewClientSpanRow = curSpantobelevied.NewRow();
                                    loNewClientSpanRow["FIRMNUMBER"] = loLdcommon.gcFirmnumber;
                                    loNewClientSpanRow["EXCHANGECODE"] = tcExchangecode;
                                    loNewClientSpanRow["CLICODE"] = loClientrow["CLICODE"];
                                    loNewClientSpanRow["CALCDATE"] = tdTransactiondate;
                                    // Each position gets SPAN plus extra margin, times its
                                    // quantity over the total. For example, SPAN 1000 with
                                    // tnExtramargin 10 gives 1100, so positions of 30 and 70 get
                                    // 330 and 770. When quantities cancel to 0 the divisor becomes
                                    // 1, so positions of 50 and -50 get 55000 and -55000.
                                    loNewClientSpanRow["MARGIN_VALUE"] = (Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) + ((Convert.ToString(loClientrow["SBMCODE"]) == "1") ? (Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) * tnExtramargin / 100) : 0)) * Convert.ToDouble(loPositionrows[ik]["NPLTRADEQTY"]) / ((Totalnpltradeqty != 0) ? Totalnpltradeqty : 1);
                                    // MARGIN_VAR is the absolute VAR margin split the same way. It
                                    // is 0 unless SBMCODE is "1" and the file value is non-zero.
                                    // For example, MARGIN_VAR -200 over positions of 30 and 70
                                    // gives 60 and 140.
                                    loNewClientSpanRow["MARGIN_VAR"] = (Convert.ToString(loClientrow["SBMCODE"]) == "1" && Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"]) != 0) ? Math.Abs(Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"])) * Convert.ToDouble(loPositionrows[ik]["NPLTRADEQTY"]) / ((Totalnpltradeqty != 0) ? Totalnpltradeqty : 1) : 0;
                                    loNewClientSpanRow["ASSETCATEGORY"] = loPositionrows[ik]["ASSETCATEGORY"];
                                    loNewClientSpanRow["ACTIVECONTRACTS"] = 0;
                                    // MARGIN_ORIGINAL is the plain SPAN share without the extra
                                    // margin, so 1000 over positions of 30 and 70 gives 300 and
                                    // 700. MARGIN_ADDITIONAL repeats the MARGIN_VAR share.
                                    loNewClientSpanRow["MARGIN_ORIGINAL"] = Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) * Convert.ToDouble(loPositionrows[ik]["NPLTRADEQTY"]) / ((Totalnpltradeqty != 0) ? Totalnpltradeqty : 1);
                                    loNewClientSpanRow["MARGIN_ADDITIONAL"] = (Convert.ToString(loClientrow["SBMCODE"]) == "1" && Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"]) != 0) ? Math.Abs(Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"])) * Convert.ToDouble(loPositionrows[ik]["NPLTRADEQTY"]) / ((Totalnpltradeqty != 0) ? Totalnpltradeqty : 1) : 0;
                                    curSpantobelevied.Rows.Add(loNewClientSpanRow);
                                    // The list entries are read back from the row just built, so
                                    // the bound arrays hold exactly the values of the rows
                                    // returned to the caller.
                                    li_Firmnumbercol.Add(loLdcommon.gcFirmnumber);
                                    li_Exchangecodecol.Add(tcExchangecode);
                                    li_Clientcodecol.Add(Convert.ToString(loClientrow["CLICODE"]));
                                    li_Datecol.Add(tdTransactiondate);
                                    li_Spanmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_VALUE"]));
                                    li_Exchangemarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_VAR"]));
                                    // li_Assetcategory is bound to the customer VAR margin
                                    // parameter further down.
                                    li_Assetcategory.Add(Convert.ToInt32(loPositionrows[ik]["ASSETCATEGORY"]));
                                    // ACTIVECONTRACTS was just set to 0, so every value
                                    // bound from this list is 0.
                                    li_Activecontracts.Add(Convert.ToDouble(loNewClientSpanRow["ACTIVECONTRACTS"]));
                                    li_Originalmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_ORIGINAL"]));
                                    li_Additionalmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_ADDITIONAL"]));
                                }
                            }
                            else
                            {
                                // Without positions, the client gets one row holding the whole
                                // margin with asset category 0.
                                var loNewClientSpanRow = curSpantobelevied.NewRow();
                                loNewClientSpanRow["FIRMNUMBER"] = loLdcommon.gcFirmnumber;
                                loNewClientSpanRow["EXCHANGECODE"] = tcExchangecode;
                                loNewClientSpanRow["CLICODE"] = loClientrow["CLICODE"];
                                loNewClientSpanRow["CALCDATE"] = tdTransactiondate;
                                loNewClientSpanRow["MARGIN_VALUE"] = Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) + ((Convert.ToString(loClientrow["SBMCODE"]) == "1") ? (Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) * tnExtramargin / 100) : 0);
                                loNewClientSpanRow["MARGIN_VAR"] = (Convert.ToString(loClientrow["SBMCODE"]) == "1" && Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"]) != 0) ? Math.Abs(Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"])) : 0;
                                loNewClientSpanRow["ASSETCATEGORY"] = 0;
                                loNewClientSpanRow["ACTIVECONTRACTS"] = 0;
                                // Unlike the per-position split, MARGIN_ORIGINAL here includes the
                                // extra margin and equals MARGIN_VALUE, for example 1100 for SPAN
                                // 1000 at 10 percent.
                                loNewClientSpanRow["MARGIN_ORIGINAL"] = Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) + ((Convert.ToString(loClientrow["SBMCODE"]) == "1") ? (Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VALUE"]) * tnExtramargin / 100) : 0);
                                loNewClientSpanRow["MARGIN_ADDITIONAL"] = (Convert.ToString(loClientrow["SBMCODE"]) == "1" && Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"]) != 0) ? Math.Abs(Convert.ToDouble(curClientspansfile.Rows[lnLoop]["MARGIN_VAR"])) : 0;
                                curSpantobelevied.Rows.Add(loNewClientSpanRow);

                                li_Firmnumbercol.Add(loLdcommon.gcFirmnumber);
                                li_Exchangecodecol.Add(tcExchangecode);
                                li_Clientcodecol.Add(Convert.ToString(loClientrow["CLICODE"]));
                                li_Datecol.Add(tdTransactiondate);
                                li_Spanmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_VALUE"]));
                                li_Exchangemarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_VAR"]));
                                li_Assetcategory.Add(0);
                                li_Activecontracts.Add(Convert.ToDouble(loNewClientSpanRow["ACTIVECONTRACTS"]));
                                li_Originalmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_ORIGINAL"]));
                                li_Additionalmarginvalue.Add(Convert.ToDouble(loNewClientSpanRow["MARGIN_ADDITIONAL"]));

                            }
                        }

                    }
                    
                    
                }

                // Reverse margin rows are added only for the SPAN/NORMAL and TRADING operations,
                // and only when tnApplyreversemargin is 1. A null tcExchangeOperation makes Trim
                // throw, and the run ends in the catch block.
                if (tcExchangeOperation.Trim() == "SPAN/NORMAL" || tcExchangeOperation.Trim() == "TRADING")
                {
                    if (tnApplyreversemargin == 1)
                    {
                        // Clients are walked from the client master, not from the SPAN file, so a
                        // flagged client with no SPAN file row still gets a reverse row.
                        for (int lnLoop2 = 0; lnLoop2 <= loClientmaster.Rows.Count - 1; lnLoop2++)
                        {
                            // Only clients flagged LOSSMARGINTODELIVERY = "1" receive a reverse
                            // margin row, and only when they have no scrip margin row yet.
                            if (Convert.ToString(loClientmaster.Rows[lnLoop2]["LOSSMARGINTODELIVERY"]) == "1" && curClientscripspantobelevied.Rows.Find(new object[] { loClientmaster.Rows[lnLoop2]["CLICODE"] }) == null)
                            {
                                // The sums cover every row of the SPAN file, not only this
                                // client's, and MARGIN_VAR is added with its sign. For example,
                                // rows of 1000 with -200 and of 500 with 0 give 1300 for each
                                // flagged client.
                                double TotalMargin = 0;
                                double TotalExcMargin=0;

                                for (int lnLoop3 = 0; lnLoop3 <= curClientspansfile.Rows.Count - 1; lnLoop3++)
                                {
                                    TotalMargin += Convert.ToDouble(curClientspansfile.Rows[lnLoop3]["MARGIN_VALUE"]);
                                    TotalExcMargin += Convert.ToDouble(curClientspansfile.Rows[lnLoop3]["MARGIN_VAR"]);
                                }

                                // This row has no span rows behind it. The collateral loop below
                                // still turns its SCRIP_MARGIN_VALUE into postings when the
                                // client's SBMCODE is "1", but grants it no benefit credit.
                                DataRow loNClientScripRow = curClientscripspantobelevied.NewRow();
                                loNClientScripRow["EXCHANGECODE"] = tcExchangecode;
                                loNClientScripRow["CLICODE"] = loClientmaster.Rows[lnLoop2]["CLICODE"];
                                loNClientScripRow["SCRIP_MARGIN_VALUE"] = TotalMargin + TotalExcMargin;
                                loNClientScripRow["CALCDATE"] = tdTransactiondate;
                                loNClientScripRow["CUSTOMERVARMARGIN"] = 0;
                                loNClientScripRow["MUDRAREQD"] = 0;
                                loNClientScripRow["ACTIVECONTRACTS"] = loClientmaster.Rows[lnLoop2]["ACTIVECONTRACTS"];
                                loNClientScripRow["ASSETCATEGORY"] = 0;
                                curClientscripspantobelevied.Rows.Add(loNClientScripRow);
                            }
                        }
                    }
                }

                // prevvalmargindate is one month before the transaction date plus one day, and it
                // is the lower bound of the wider collateral window. The 15th gives the 16th of
                // the previous month. AddMonths clamps to the shorter month, so the 31st of a
                // month that follows a 30-day month gives the 30th, and then the 1st of the
                // transaction month.
                prevvalmargindate = tdTransactiondate.AddMonths(-1);
                prevvalmargindate = prevvalmargindate.AddDays(1);
                // curBenmargins stays empty with no columns unless tnBenmargincredit is 1. The key
                // assignment below then gets a null column and leaves the table without a key; the
                // table is searched only when tnBenmargincredit is 1.
                var curBenmargins = new DataTable();
                if (tnBenmargincredit == 1)
                {
                    lcSql = string.Empty;
                    // The outer select regroups the inner per-client result. The inner query
                    // yields one row per CLICODE, so the outer SPTOVAL sum equals the inner one
                    // and the CLICODE key assigned afterwards holds.
                    lcSql += " select collc.clicode,sum(collc.sptoval) SPTOVAL,CollAmount,CollcatCode,currency,collmarginmodelcode,scripcategoryselect,bmchoice,deleteflag,cash_class from ";

                    // With tnScripvarmargin 1, the date conditions here and further down combine
                    // to VALUATIONDATE from prevvalmargindate up to the end of the transaction
                    // date. Otherwise only collateral valued on the transaction date counts.
                    if (tnScripvarmargin == 1)
                    {
                        lcSql += " (select CLICODE,sum(SPTOVAL) SPTOVAL,sum(COLLAMOUNT) COLLAMOUNT,max(COLLCATCODE) COLLCATCODE,max(CURRENCY) CURRENCY,";
                        lcSql += "max(COLLMARGINMODELCODE) COLLMARGINMODELCODE,max(SCRIPCATEGORYSELECT) SCRIPCATEGORYSELECT,max(BMCHOICE) BMCHOICE,";
                        lcSql += "max(DELETEFLAG) DELETEFLAG,max(CASH_CLASS) CASH_CLASS from SPANMARGIN.CLIENTCOLLATERAL";
                        lcSql = lcSql + " where FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        // Dates are spliced as dd-MMM-yyyy text and read back with the Oracle mask
                        // 'DD-MON-YYYY'.
                        lcSql = lcSql + " and VALUATIONDATE<to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')+1";
                        lcSql = lcSql + " and (VALUATIONDATE>=to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')";
                        lcSql += "";
                        lcSql += "";
                        lcSql = lcSql + " or VALUATIONDATE>=to_date('" + prevvalmargindate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY'))";
                        lcSql += "";
                        lcSql += "";
                    }
                    else
                    {
                        lcSql += " (select CLICODE,sum(SPTOVAL) SPTOVAL,sum(COLLAMOUNT) COLLAMOUNT,max(COLLCATCODE) COLLCATCODE,max(CURRENCY) CURRENCY,";
                        lcSql += "max(COLLMARGINMODELCODE) COLLMARGINMODELCODE,max(SCRIPCATEGORYSELECT) SCRIPCATEGORYSELECT,max(BMCHOICE) BMCHOICE,";
                        lcSql += "max(DELETEFLAG) DELETEFLAG,max(CASH_CLASS) CASH_CLASS from SPANMARGIN.CLIENTCOLLATERAL";
                        lcSql = lcSql + " where FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql = lcSql + " and VALUATIONDATE>=to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')";
                        lcSql = lcSql + " and VALUATIONDATE<to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')+1";
                        lcSql += "";
                        lcSql += "";
                    }

                    // Collateral rows flagged DELETEFLAG 'Y' are excluded, and a null flag counts
                    // as 'N'.
                    lcSql += " and nvl(DELETEFLAG,'N')<>'Y'";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    // This bracket is closed either by the parenthesis ending the
                    // prevvalmargindate condition or by the lone ")" in the else branch. Both
                    // branches must stay paired with this opening.
                    lcSql = lcSql + " and (FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                    lcSql = lcSql + " and VALUATIONDATE>=to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')";
                    lcSql += " and VALUATIONDATE<";
                    lcSql = lcSql + "to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')+1";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";

                    if (tnScripvarmargin == 1)
                    {
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql = lcSql + " or FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql = lcSql + " and VALUATIONDATE>=to_date('" + prevvalmargindate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY'))";
                        lcSql += "";
                        lcSql += "";
                    }
                    else
                    {
                        lcSql += ")";
                        lcSql += "";
                        lcSql += "";
                        lcSql = lcSql + " and FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                        lcSql += "";
                    }

                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    // Collateral is limited to this exchange, with quotes in the exchange code
                    // doubled, and to clients present in CLIENTMASTER for the firm.
                    lcSql = lcSql + " and FIRMNUMBER='" + loLdcommon.gcFirmnumber + "'";
                    lcSql = lcSql + " and EXCHANGECODE='" + (tcExchangecode ?? string.Empty).Replace("'", "''") + "'";
                    lcSql = lcSql + " and VALUATIONDATE<to_date('" + tdTransactiondate.ToString("dd-MMM-yyyy") + "','DD-MON-YYYY')+1";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += " and CLICODE in (select CLICODE from CLIENTMASTER";
                    lcSql = lcSql + " where FIRMNUMBER='" + loLdcommon.gcFirmnumber + "')";
                    // This closes the inner query, which groups by CLICODE, sums SPTOVAL and
                    // COLLAMOUNT, and takes the maximum of each descriptive column.
                    lcSql += " group by CLICODE) collc";
                    lcSql += " group by collc.clicode,CollAmount,CollcatCode,currency,collmarginmodelcode,scripcategoryselect,bmchoice,deleteflag,cash_class";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";
                    lcSql += "";

                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(curBenmargins);
                    // AVAILBENMARGINS starts null for every client. It is set only for clients
                    // credited in the collateral loop, so uncredited rows reach tblCollateralused
                    // with it still null.
                    curBenmargins.Columns.Add("AVAILBENMARGINS", typeof(double));
                }

                curBenmargins.PrimaryKey = new DataColumn[] { curBenmargins.Columns["CLICODE"] };
                // The client key is assigned again on the same column, and the collateral loop
                // below relies on it for Rows.Find.
                loClientmaster.PrimaryKey = new DataColumn[] { loClientmaster.Columns["CLICODE"] };

                li_Firmnumbercol2 = new List<string>();
                li_Exchangecodecol2 = new List<string>();
                li_Clientcodecol2 = new List<string>();
                li_Datecol2 = new List<DateTime>();
                li_Benefitmarginvalue2 = new List<double>();
                li_Customervarmargin2 = new List<int>();

                // From here every statement runs through loCmd inside loTran, so a later failure
                // also undoes the deletes.
                loCmd.CommandType = CommandType.Text;
                loCmd.Transaction = loTran;
                string tcSegmentcode;
                // A full run (tnOnlystorespan 0) removes earlier collateral postings, span margins
                // and benefit margins. CLIENTSCRIPSPANMARGIN rows for the date are cleared on
                // every run.
                if (tnOnlystorespan == 0)
                {
                    tcSegmentcode = "";
                    // VALLAN IN covers both halves of each posting pair, which carry either
                    // tnVallan or the settlement number.
                    loCmd.CommandText = "DELETE FROM SPANMARGIN.COLLATERALPOSTING WHERE POSTINGTYPE=40 AND FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchangecode";
                    loCmd.CommandText += " AND VALLAN IN (:li_Settlementnumber,:tnVallan) AND BOOKTYPECODE=:tcBooktypecode";
                    loCmd.CommandText = loCmd.CommandText + " AND (SEGMENTCODE='" + tcSegmentcode + "'";
                    loCmd.CommandText = loCmd.CommandText + " OR nvl(length('" + tcSegmentcode + "'),0)=0)";
                    // The parameters have empty names and bind by position, because BindByName is
                    // still at its default of false here, so their order must match the
                    // placeholders. The inserts further down switch BindByName to true on this
                    // same command.
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add("", loLdcommon.gcFirmnumber);
                    loCmd.Parameters.Add("", tcExchangecode);
                    loCmd.Parameters.Add("", li_Settlementnumber);
                    loCmd.Parameters.Add("", tnVallan);
                    loCmd.Parameters.Add("", tcBooktypecode);
                    loCmd.ExecuteNonQuery();

                    loCmd.CommandText = "DELETE FROM SPANMARGIN.COLLATERALPOSTING WHERE POSTINGTYPE=41 AND FIRMNUMBER=:tcFirmnumber AND EXCHANGECODE=:tcExchangecode";
                    loCmd.CommandText += " AND VALLAN IN (:li_Settlementnumber,:tnVallan) AND BOOKTYPECODE=:tcBooktypecode";
                    loCmd.CommandText = loCmd.CommandText + " AND (SEGMENTCODE='" + tcSegmentcode + "'";
                    loCmd.CommandText = loCmd.CommandText + " OR nvl(length('" + tcSegmentcode + "'),0)=0)";
                    loCmd.CommandText += "";
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add("", loLdcommon.gcFirmnumber);
                    loCmd.Parameters.Add("", tcExchangecode);
                    loCmd.Parameters.Add("", li_Settlementnumber);
                    loCmd.Parameters.Add("", tnVallan);
                    loCmd.Parameters.Add("", tcBooktypecode);
                    loCmd.ExecuteNonQuery();

                    // CALCDATE must equal tdTransactiondate exactly, time included. The span rows
                    // inserted below use that same value, so a rerun for the same date replaces
                    // them.
                    loCmd.CommandText = "DELETE FROM SPANMARGIN.CLIENTSPANMARGIN WHERE FIRMNUMBER=:tcFirmnumber";
                    loCmd.CommandText += " AND EXCHANGECODE=:tcExchangecode AND CALCDATE=:tdTransactiondate";
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add("", loLdcommon.gcFirmnumber);
                    loCmd.Parameters.Add("", tcExchangecode);
                    loCmd.Parameters.Add("", tdTransactiondate);
                    loCmd.ExecuteNonQuery();

                    // Benefit rows are also inserted with tdTransactiondate as CALCDATE, so this
                    // delete matches what an earlier run for the same date wrote.
                    loCmd.CommandText = "DELETE FROM SPANMARGIN.BENEFITMARGIN WHERE FIRMNUMBER=:tcFirmnumber";
                    loCmd.CommandText += " AND EXCHANGECODE=:tcExchangecode AND CALCDATE=:tdTransactiondate";
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add("", loLdcommon.gcFirmnumber);
                    loCmd.Parameters.Add("", tcExchangecode);
                    loCmd.Parameters.Add("", tdTransactiondate);
                    loCmd.ExecuteNonQuery();
                }

                // Client/scrip rows for the date are removed on every run, because their insert
                // below is not limited to full runs.
                loCmd.CommandText = "DELETE FROM SPANMARGIN.CLIENTSCRIPSPANMARGIN WHERE FIRMNUMBER=:tcFirmnumber";
                loCmd.CommandText += " AND EXCHANGECODE=:tcExchangecode AND CALCDATE=:tdTransactiondate";
                loCmd.Parameters.Clear();
                loCmd.Parameters.Add("", loLdcommon.gcFirmnumber);
                loCmd.Parameters.Add("", tcExchangecode);
                loCmd.Parameters.Add("", tdTransactiondate);
                loCmd.ExecuteNonQuery();

                // The posting lists are made empty again just before the collateral loop fills
                // them.
                FirmnumberColList40 = new List<string>();
                MarginspanpercentageColList40 = new List<double>();
                CollmarginpercentageColList40 = new List<double>();
                ExchangecodeColList40 = new List<string>();
                BooktypecodeColList40 = new List<string>();
                VallanColList40 = new List<int>();
                DateColList40 = new List<DateTime>();
                CollcategoryColList40 = new List<string>();
                ClientcodeColList40 = new List<string>();
                MultiplierColList40 = new List<double>();
                CollateraltypeColList40 = new List<string>();
                MarginvalueColList40 = new List<double>();
                AvailmarginvalueColList40 = new List<double>();
                SegmentcodeColList40 = new List<string>();
                SeriescodeColList40 = new List<string>();
                ClientgroupColList40 = new List<string>();
                AssetcategoryColList40 = new List<int>();
                ExcessmarginColList40 = new List<double>();
                FirmnumberColList41 = new List<string>();
                MarginspanpercentageColList41 = new List<double>();
                CollmarginpercentageColList41 = new List<double>();
                ExchangecodeColList41 = new List<string>();
                BooktypecodeColList41 = new List<string>();
                VallanColList41 = new List<int>();
                DateColList41 = new List<DateTime>();
                CollcategoryColList41 = new List<string>();
                ClientcodeColList41 = new List<string>();
                MultiplierColList41 = new List<double>();
                CollateraltypeColList41 = new List<string>();
                MarginvalueColList41 = new List<double>();
                AvailmarginvalueColList41 = new List<double>();
                SegmentcodeColList41 = new List<string>();
                SeriescodeColList41 = new List<string>();
                ClientgroupColList41 = new List<string>();
                AssetcategoryColList41 = new List<int>();
                ExcessmarginColList41 = new List<double>();

                // Every scrip margin row is visited, both those loaded from SCRIPSPANMARGIN and
                // those added above. Only clients found in the client master with SBMCODE "1"
                // produce benefit rows and postings.
                for (int lnLoop3 =0; lnLoop3 <= curClientscripspantobelevied.Rows.Count - 1; lnLoop3++)
                {
                    DataRow loClientrow = loClientmaster.Rows.Find(new object[] { curClientscripspantobelevied.Rows[lnLoop3]["CLICODE"] });
                    if (loClientrow != null)
                    {
                        if (Convert.ToString(loClientrow["SBMCODE"]) == "1")
                        {
                            // Checkingtotalmargin is the margin left to post after subtracting
                            // MUDRAREQD, and the benefit credit below reduces it further.
                            double Checkingtotalmargin = Convert.ToDouble(curClientscripspantobelevied.Rows[lnLoop3]["SCRIP_MARGIN_VALUE"]) - Convert.ToDouble(curClientscripspantobelevied.Rows[lnLoop3]["MUDRAREQD"]);

                            if (tnBenmargincredit == 1)
                            {
                                // Clients flagged LOSSMARGINTODELIVERY "1" receive no benefit
                                // credit, even when they have collateral.
                                if (Convert.ToString(loClientrow["LOSSMARGINTODELIVERY"]) != "1")
                                {
                                    var curBenmarginrow = curBenmargins.Rows.Find(new object[] { curClientscripspantobelevied.Rows[lnLoop3]["CLICODE"] });
                                    if (curBenmarginrow != null)
                                    {
                                        double curbenmval = Convert.ToDouble(curBenmarginrow["SPTOVAL"]);
                                        // A negative collateral value counts as 0, so it can
                                        // neither credit nor raise the margin.
                                        curbenmval = curbenmval < 0 ? 0 : curbenmval;

                                        double trueAdjustedbenmargin = 0;

                                        // The credited benefit is capped at the margin still due.
                                        // For example, margin 1300 with SPTOVAL 500 credits 500,
                                        // while SPTOVAL 2000 credits 1300.
                                        if (curbenmval > Checkingtotalmargin)
                                        {
                                            trueAdjustedbenmargin = Checkingtotalmargin;
                                        }
                                        else
                                        {
                                            trueAdjustedbenmargin = curbenmval;
                                        }

                                        // AVAILBENMARGINS is written into curBenmargins, which the
                                        // caller receives as tblCollateralused; the column is added
                                        // after the benefit query's fill.
                                        curBenmarginrow["AVAILBENMARGINS"] = trueAdjustedbenmargin;
                                        li_Firmnumbercol2.Add(loLdcommon.gcFirmnumber);
                                        li_Exchangecodecol2.Add(tcExchangecode);
                                        li_Clientcodecol2.Add(Convert.ToString(curClientscripspantobelevied.Rows[lnLoop3]["CLICODE"]));
                                        li_Datecol2.Add(tdTransactiondate);
                                        li_Benefitmarginvalue2.Add(trueAdjustedbenmargin);
                                        li_Customervarmargin2.Add(0);
                                        // The full collateral value, not the capped credit, is
                                        // subtracted. So SPTOVAL 500 leaves 800 to post, while
                                        // SPTOVAL 2000 leaves -700 and no postings follow.
                                        Checkingtotalmargin = Checkingtotalmargin - curbenmval;

                                    }
                                }
                            }

                            // Only a positive remainder is posted. A zero or negative remainder
                            // leaves the client with at most a benefit row.
                            if (Checkingtotalmargin > 0)
                            {
                                // The remainder is split over the client's positions by net
                                // quantity, using the same position rows as the span split above.
                                var loPositionrows = tmpclfilepositiontable.Select("CLICODE='" + Convert.ToString(loClientrow["CLICODE"]) + "'");
                                if (loPositionrows.Length != 0)
                                {
                                    double Totalnpltradeqty = 0;
                                    for (int il = 0; il <= loPositionrows.Length - 1; il++)
                                    {
                                        Totalnpltradeqty += Convert.ToDouble(loPositionrows[il]["NPLTRADEQTY"]);
                                    }

                                    for (int ik = 0; ik <= loPositionrows.Length - 1; ik++)
                                    {
                                        double tmpNumber = 0;
                                        // A zero total gives each position the full remainder
                                        // rather than a share. For example, 800 over positions of
                                        // 30 and 70 gives 240 and 560, while positions of 50 and
                                        // -50 get 800 each.
                                        if (Totalnpltradeqty != 0)
                                        {
                                            tmpNumber = Checkingtotalmargin * Convert.ToDouble(loPositionrows[ik]["NPLTRADEQTY"]) / Totalnpltradeqty;
                                        }
                                        else
                                        {
                                            tmpNumber = Checkingtotalmargin;
                                        }
                                        var tmpUnscalednumber = tmpNumber;

                                        double tmpMultiplier = 0;
                                        // Amounts are scaled into MARGINVALUE by a MULTIPLIER of
                                        // 1, 100 or 10000, depending on size. Anything up to
                                        // 99999.99, negatives included, stays unscaled and
                                        // unrounded. Larger amounts are divided and rounded to
                                        // four decimals using Math.Round's default to-even rule.
                                        if (tmpNumber <= 99999.99)
                                        {
                                            tmpMultiplier = 1;
                                        }
                                        else if (tmpNumber <= 9999999.99)
                                        {
                                            tmpNumber = tmpNumber / 100;
                                            tmpNumber = Math.Round(tmpNumber, 4);
                                            tmpMultiplier = 100;
                                        }
                                        else
                                        {
                                            tmpNumber = tmpNumber / 10000;
                                            tmpNumber = Math.Round(tmpNumber, 4);
                                            tmpMultiplier = 10000;
                                        }
                                        // emargin is the rounding residue, so MULTIPLIER times
                                        // MARGINVALUE plus EXCESSMARGIN restores the share. For
                                        // example, 1234567.891234 scales to 12345.6789 with
                                        // multiplier 100, leaving an emargin of about 0.001234.
                                        // Unscaled amounts leave 0.
                                        double emargin = tmpUnscalednumber - (tmpMultiplier * tmpNumber);

                                        var tmpCollmarginrate = new DataTable();

                                        // The rate row is fetched once per position with the same
                                        // filters, and only its first row is used. An empty result
                                        // makes Rows[0] throw, and the whole run rolls back.
                                        lcSql = " Select MARGINSPANPERCENTAGE,COLLMARGINPERCENTAGESPAN from ";
                                        lcSql += " SPANMARGIN.COLLMARGINRATE WHERE FIRMNUMBER=:tcFirmnumber ";
                                        lcSql += " and VARMARGINPERCENTAGE='0' ";
                                        lcSql += " and PHYCERTPERCENTAGE='0' ";

                                        loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("tcFirmnumber", loLdcommon.gcFirmnumber));
                                        loLdcommon.moDataadapter.Fill(tmpCollmarginrate);

                                        if (Convert.ToString(loClientrow["SBMCODE"]) == "1")
                                        {
                                            // Each position yields a pair of postings: one dated
                                            // with the transaction date and Vallan, the other with
                                            // the settlement date and settlement number. The
                                            // operation decides which list (40 or 41) gets which
                                            // date and which one carries the negated residue.
                                            if (tcExchangeOperation.Trim() == "SPAN/NORMAL")
                                            {
                                                FirmnumberColList40.Add(loLdcommon.gcFirmnumber);
                                                MarginspanpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                                CollmarginpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                                ExchangecodeColList40.Add(tcExchangecode);
                                                BooktypecodeColList40.Add(tcBooktypecode);
                                                VallanColList40.Add(tnVallan);
                                                DateColList40.Add(tdTransactiondate);
                                                CollcategoryColList40.Add("");
                                                ClientcodeColList40.Add(Convert.ToString(loClientrow["CLICODE"]));
                                                MultiplierColList40.Add(tmpMultiplier);
                                                CollateraltypeColList40.Add("");
                                                // MARGINVALUE and AVAILMARGINVALUE both start at the
                                                // scaled amount, and the multiplier travels
                                                // alongside so the real value can be rebuilt.
                                                MarginvalueColList40.Add(tmpNumber);
                                                AvailmarginvalueColList40.Add(tmpNumber);
                                                SegmentcodeColList40.Add("");
                                                SeriescodeColList40.Add("");
                                                ClientgroupColList40.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                                // The position's asset category is recorded here,
                                                // whereas the no-position branch below records 0.
                                                AssetcategoryColList40.Add(Convert.ToInt32(loPositionrows[ik]["ASSETCATEGORY"]));
                                                ExcessmarginColList40.Add(emargin);
                                                FirmnumberColList41.Add(loLdcommon.gcFirmnumber);
                                                MarginspanpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                                CollmarginpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                                ExchangecodeColList41.Add(tcExchangecode);
                                                BooktypecodeColList41.Add(tcBooktypecode);
                                                // This partner posting is dated at the settlement
                                                // and carries the negated residue, so the residues
                                                // of the pair sum to zero.
                                                VallanColList41.Add(li_Settlementnumber);
                                                DateColList41.Add(ld_Settlementdate);
                                                CollcategoryColList41.Add("");
                                                ClientcodeColList41.Add(Convert.ToString(loClientrow["CLICODE"]));
                                                MultiplierColList41.Add(tmpMultiplier);
                                                CollateraltypeColList41.Add("");
                                                MarginvalueColList41.Add(tmpNumber);
                                                AvailmarginvalueColList41.Add(tmpNumber);
                                                SegmentcodeColList41.Add("");
                                                SeriescodeColList41.Add("");
                                                ClientgroupColList41.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                                AssetcategoryColList41.Add(Convert.ToInt32(loPositionrows[ik]["ASSETCATEGORY"]));
                                                ExcessmarginColList41.Add(emargin * -1);
                                            }
                                            else
                                            {
                                                FirmnumberColList41.Add(loLdcommon.gcFirmnumber);
                                                MarginspanpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                                CollmarginpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                                ExchangecodeColList41.Add(tcExchangecode);
                                                BooktypecodeColList41.Add(tcBooktypecode);
                                                VallanColList41.Add(tnVallan);
                                                DateColList41.Add(tdTransactiondate);
                                                CollcategoryColList41.Add("");
                                                ClientcodeColList41.Add(Convert.ToString(loClientrow["CLICODE"]));
                                                MultiplierColList41.Add(tmpMultiplier);
                                                CollateraltypeColList41.Add("");
                                                MarginvalueColList41.Add(tmpNumber);
                                                AvailmarginvalueColList41.Add(tmpNumber);
                                                SegmentcodeColList41.Add("");
                                                SeriescodeColList41.Add("");
                                                ClientgroupColList41.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                                AssetcategoryColList41.Add(Convert.ToInt32(loPositionrows[ik]["ASSETCATEGORY"]));
                                                ExcessmarginColList41.Add(emargin);
                                                FirmnumberColList40.Add(loLdcommon.gcFirmnumber);
                                                MarginspanpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                                CollmarginpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                                ExchangecodeColList40.Add(tcExchangecode);
                                                BooktypecodeColList40.Add(tcBooktypecode);
                                                VallanColList40.Add(li_Settlementnumber);
                                                DateColList40.Add(ld_Settlementdate);
                                                CollcategoryColList40.Add("");
                                                ClientcodeColList40.Add(Convert.ToString(loClientrow["CLICODE"]));
                                                MultiplierColList40.Add(tmpMultiplier);
                                                CollateraltypeColList40.Add("");
                                                MarginvalueColList40.Add(tmpNumber);
                                                AvailmarginvalueColList40.Add(tmpNumber);
                                                SegmentcodeColList40.Add("");
                                                SeriescodeColList40.Add("");
                                                ClientgroupColList40.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                                AssetcategoryColList40.Add(Convert.ToInt32(loPositionrows[ik]["ASSETCATEGORY"]));
                                                ExcessmarginColList40.Add(emargin * -1);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without positions, the whole remainder forms one posting
                                    // pair with asset category 0, scaled by the same size rules.
                                    double tmpNumber = Checkingtotalmargin;
                                    var tmpUnscalednumber = tmpNumber;

                                    double tmpMultiplier = 0;
                                    if (tmpNumber <= 99999.99)
                                    {
                                        tmpMultiplier = 1;
                                    }
                                    else if (tmpNumber <= 9999999.99)
                                    {
                                        tmpNumber = tmpNumber / 100;
                                        tmpNumber = Math.Round(tmpNumber, 4);
                                        tmpMultiplier = 100;
                                    }
                                    else
                                    {
                                        tmpNumber = tmpNumber / 10000;
                                        tmpNumber = Math.Round(tmpNumber, 4);
                                        tmpMultiplier = 10000;
                                    }
                                    double emargin = tmpUnscalednumber - (tmpMultiplier * tmpNumber);

                                    var tmpCollmarginrate = new DataTable();

                                    // This is the same rate lookup as in the per-position branch,
                                    // run once for this client. Its first row is again required.
                                    lcSql = " Select MARGINSPANPERCENTAGE,COLLMARGINPERCENTAGESPAN from ";
                                    lcSql += " SPANMARGIN.COLLMARGINRATE WHERE FIRMNUMBER=:tcFirmnumber ";
                                    lcSql += " and VARMARGINPERCENTAGE='0' ";
                                    lcSql += " and PHYCERTPERCENTAGE='0' ";

                                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                                    loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("tcFirmnumber", loLdcommon.gcFirmnumber));
                                    loLdcommon.moDataadapter.Fill(tmpCollmarginrate);

                                    if (Convert.ToString(loClientrow["SBMCODE"]) == "1")
                                    {
                                        if (tcExchangeOperation.Trim() == "SPAN/NORMAL")
                                        {
                                            FirmnumberColList40.Add(loLdcommon.gcFirmnumber);
                                            MarginspanpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                            CollmarginpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                            ExchangecodeColList40.Add(tcExchangecode);
                                            BooktypecodeColList40.Add(tcBooktypecode);
                                            VallanColList40.Add(tnVallan);
                                            DateColList40.Add(tdTransactiondate);
                                            CollcategoryColList40.Add("");
                                            ClientcodeColList40.Add(Convert.ToString(loClientrow["CLICODE"]));
                                            MultiplierColList40.Add(tmpMultiplier);
                                            CollateraltypeColList40.Add("");
                                            MarginvalueColList40.Add(tmpNumber);
                                            AvailmarginvalueColList40.Add(tmpNumber);
                                            SegmentcodeColList40.Add("");
                                            SeriescodeColList40.Add("");
                                            ClientgroupColList40.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                            AssetcategoryColList40.Add(0);
                                            ExcessmarginColList40.Add(emargin);
                                            FirmnumberColList41.Add(loLdcommon.gcFirmnumber);
                                            MarginspanpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                            CollmarginpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                            ExchangecodeColList41.Add(tcExchangecode);
                                            BooktypecodeColList41.Add(tcBooktypecode);
                                            VallanColList41.Add(li_Settlementnumber);
                                            DateColList41.Add(ld_Settlementdate);
                                            CollcategoryColList41.Add("");
                                            ClientcodeColList41.Add(Convert.ToString(loClientrow["CLICODE"]));
                                            MultiplierColList41.Add(tmpMultiplier);
                                            CollateraltypeColList41.Add("");
                                            MarginvalueColList41.Add(tmpNumber);
                                            AvailmarginvalueColList41.Add(tmpNumber);
                                            SegmentcodeColList41.Add("");
                                            SeriescodeColList41.Add("");
                                            ClientgroupColList41.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                            AssetcategoryColList41.Add(0);
                                            ExcessmarginColList41.Add(emargin * -1);
                                        }
                                        else
                                        {
                                            FirmnumberColList41.Add(loLdcommon.gcFirmnumber);
                                            MarginspanpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                            CollmarginpercentageColList41.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                            ExchangecodeColList41.Add(tcExchangecode);
                                            BooktypecodeColList41.Add(tcBooktypecode);
                                            VallanColList41.Add(tnVallan);
                                            DateColList41.Add(tdTransactiondate);
                                            CollcategoryColList41.Add("");
                                            ClientcodeColList41.Add(Convert.ToString(loClientrow["CLICODE"]));
                                            MultiplierColList41.Add(tmpMultiplier);
                                            CollateraltypeColList41.Add("");
                                            MarginvalueColList41.Add(tmpNumber);
                                            AvailmarginvalueColList41.Add(tmpNumber);
                                            SegmentcodeColList41.Add("");
                                            SeriescodeColList41.Add("");
                                            ClientgroupColList41.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                            AssetcategoryColList41.Add(0);
                                            ExcessmarginColList41.Add(emargin);
                                            FirmnumberColList40.Add(loLdcommon.gcFirmnumber);
                                            MarginspanpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["MARGINSPANPERCENTAGE"]));
                                            CollmarginpercentageColList40.Add(Convert.ToDouble(tmpCollmarginrate.Rows[0]["COLLMARGINPERCENTAGESPAN"]));
                                            ExchangecodeColList40.Add(tcExchangecode);
                                            BooktypecodeColList40.Add(tcBooktypecode);
                                            VallanColList40.Add(li_Settlementnumber);
                                            DateColList40.Add(ld_Settlementdate);
                                            CollcategoryColList40.Add("");
                                            ClientcodeColList40.Add(Convert.ToString(loClientrow["CLICODE"]));
                                            MultiplierColList40.Add(tmpMultiplier);
                                            CollateraltypeColList40.Add("");
                                            MarginvalueColList40.Add(tmpNumber);
                                            AvailmarginvalueColList40.Add(tmpNumber);
                                            SegmentcodeColList40.Add("");
                                            SeriescodeColList40.Add("");
                                            ClientgroupColList40.Add(Convert.ToString(loClientrow["CLIENTGROUP"]));
                                            AssetcategoryColList40.Add(0);
                                            ExcessmarginColList40.Add(emargin * -1);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The shared parameters fix Char lengths of 10 for firm and client codes and 4 for
                // the exchange code. Every insert below reuses them.
                loFirmnumbercol = new OracleParameter("li_Firmnumbercol", OracleDbType.Char, 10, ParameterDirection.Input);
                loExchangecodecol = new OracleParameter("li_Exchangecodecol", OracleDbType.Char, 4, ParameterDirection.Input);
                loClientcodecol = new OracleParameter("li_Clientcodecol", OracleDbType.Char, 10, ParameterDirection.Input);
                loDatecol = new OracleParameter("li_Datecol", OracleDbType.Date);
                // li_Customervarmargin is the one Int32 array parameter. The benefit insert binds
                // the customer VAR flags to it, while the span and posting inserts bind asset
                // categories to it for their ASSETCATEGORY column.
                loCustomervarmargin = new OracleParameter("li_Customervarmargin", OracleDbType.Int32, 1, ParameterDirection.Input);

                // Benefit rows exist only when tnBenmargincredit is 1 and at least one client was
                // credited. An empty list skips the insert.
                if (li_Clientcodecol2.Count != 0)
                {
                    lcSql = string.Empty;
                    lcSql += "INSERT INTO SPANMARGIN.BENEFITMARGIN (FIRMNUMBER,CLICODE,CALCDATE,BENEFITMARGIN,CUSTOMERVARMARGIN,EXCHANGECODE)";
                    lcSql += " VALUES (:li_Firmnumbercol,:li_Clientcodecol,:li_Datecol,";
                    lcSql += ":li_Benefitmarginvalue2,:li_Customervarmargin,";
                    // The exchange code is spliced in as a literal with quotes doubled, so no
                    // exchange parameter is bound for this statement.
                    lcSql = lcSql + "'" + (tcExchangecode ?? string.Empty).Replace("'", "''") + "')";

                    loCmd.CommandText = lcSql;
                    loCmd.CommandType = CommandType.Text;
                    // With BindByName set, placeholders match parameters by name, so the Add order
                    // no longer matters from here on.
                    loCmd.BindByName = true;
                    // ArrayBindCount makes one ExecuteNonQuery insert every list entry.
                    // Convert.ToInt16 throws for more than 32767 rows, and the catch block then
                    // rolls back.
                    loCmd.ArrayBindCount = Convert.ToInt16(li_Firmnumbercol2.Count);
                    OracleParameter loBenefitmarginvalue2 = new OracleParameter("li_Benefitmarginvalue2", OracleDbType.Double, 1, ParameterDirection.Input);

                    loFirmnumbercol.Value = li_Firmnumbercol2.ToArray();
                    loClientcodecol.Value = li_Clientcodecol2.ToArray();
                    loDatecol.Value = li_Datecol2.ToArray();
                    loBenefitmarginvalue2.Value = li_Benefitmarginvalue2.ToArray();
                    loCustomervarmargin.Value = li_Customervarmargin2.ToArray();

                    //'BIND PARAMETERS
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add(loFirmnumbercol);
                    loCmd.Parameters.Add(loClientcodecol);
                    loCmd.Parameters.Add(loDatecol);
                    loCmd.Parameters.Add(loBenefitmarginvalue2);
                    loCmd.Parameters.Add(loCustomervarmargin);
                    loCmd.ExecuteNonQuery();
                }

                loActivecontracts = new OracleParameter("li_Activecontracts", OracleDbType.Double, 1, ParameterDirection.Input);
                // Span rows are inserted only on full runs, but the in-memory rows still reach
                // tblSpantobelevied either way.
                if (li_Firmnumbercol.Count != 0 && tnOnlystorespan == 0)
                {
                    lcSql = string.Empty;
                    lcSql = "INSERT INTO SPANMARGIN.CLIENTSPANMARGIN (FIRMNUMBER,EXCHANGECODE,CLICODE,CALCDATE,MARGIN_VALUE,MARGIN_VAR,";
                    lcSql += "ASSETCATEGORY,ACTIVECONTRACTS,MARGIN_ORIGINAL,MARGIN_ADDITIONAL)";
                    lcSql += " VALUES (:li_Firmnumbercol,:li_Exchangecodecol,:li_Clientcodecol,:li_Datecol,:li_Spanmarginvalue,:li_Exchangemarginvalue,";
                    lcSql += ":li_Customervarmargin,:li_Activecontracts,:li_Originalmarginvalue,:li_Additionalmarginvalue)";
                    lcSql += "";

                    loCmd.CommandText = lcSql;
                    loCmd.CommandType = CommandType.Text;
                    loCmd.BindByName = true;
                    loCmd.ArrayBindCount = Convert.ToInt16(li_Firmnumbercol.Count);
                    OracleParameter loSpanmarginvalue = new OracleParameter("li_Spanmarginvalue", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loExchangemarginvalue = new OracleParameter("li_Exchangemarginvalue", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loOriginalmarginvalue = new OracleParameter("li_Originalmarginvalue", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loAdditionalmarginvalue = new OracleParameter("li_Additionalmarginvalue", OracleDbType.Double, 1, ParameterDirection.Input);

                    loFirmnumbercol.Value = li_Firmnumbercol.ToArray();
                    loExchangecodecol.Value = li_Exchangecodecol.ToArray();
                    loClientcodecol.Value = li_Clientcodecol.ToArray();
                    loDatecol.Value = li_Datecol.ToArray();
                    loSpanmarginvalue.Value = li_Spanmarginvalue.ToArray();
                    loExchangemarginvalue.Value = li_Exchangemarginvalue.ToArray();
                    loCustomervarmargin.Value = li_Assetcategory.ToArray();
                    loActivecontracts.Value = li_Activecontracts.ToArray();
                    loOriginalmarginvalue.Value = li_Originalmarginvalue.ToArray();
                    loAdditionalmarginvalue.Value = li_Additionalmarginvalue.ToArray();

                    //'BIND PARAMETERS
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add(loFirmnumbercol);
                    loCmd.Parameters.Add(loExchangecodecol);
                    loCmd.Parameters.Add(loClientcodecol);
                    loCmd.Parameters.Add(loDatecol);
                    loCmd.Parameters.Add(loSpanmarginvalue);
                    loCmd.Parameters.Add(loExchangemarginvalue);
                    loCmd.Parameters.Add(loCustomervarmargin);
                    loCmd.Parameters.Add(loActivecontracts);
                    loCmd.Parameters.Add(loOriginalmarginvalue);
                    loCmd.Parameters.Add(loAdditionalmarginvalue);
                    loCmd.ExecuteNonQuery();
                }

                // Client/scrip rows from the XML file are inserted on every run, one per list
                // entry, after the delete above cleared the date.
                if (FirmnumberColList.Count != 0)
                {
                    lcSql = string.Empty;
                    lcSql = "INSERT INTO SPANMARGIN.CLIENTSCRIPSPANMARGIN (FIRMNUMBER,EXCHANGECODE,CLICODE,SCRIP_CD,CALCDATE,MARGIN_VALUE,MARGIN_VAR,EXPDATE)";
                    lcSql += " VALUES (:li_Firmnumbercol,:li_Exchangecodecol,:li_Clientcodecol,:li_Scripcodecol,:li_Datecol,";
                    lcSql += ":li_Spanmarginvalue,:li_Exchangemarginvalue,:li_Expirydatecol)";

                    loCmd.CommandText = lcSql;
                    loCmd.CommandType = CommandType.Text;
                    loCmd.BindByName = true;
                    loCmd.ArrayBindCount = Convert.ToInt16(FirmnumberColList.Count);
                    OracleParameter loScripcodecol = new OracleParameter("li_Scripcodecol", OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loExpirydatecol = new OracleParameter("li_Expirydatecol", OracleDbType.Char, 10, ParameterDirection.Input);
                    // These value parameters are new objects without a size, separate from the
                    // span-insert parameters of the same names.
                    OracleParameter loSpanmarginvalue = new OracleParameter("li_Spanmarginvalue", OracleDbType.Double);
                    OracleParameter loExchangemarginvalue = new OracleParameter("li_Exchangemarginvalue", OracleDbType.Double);

                    loFirmnumbercol.Value = FirmnumberColList.ToArray();
                    loExchangecodecol.Value = ExchangecodeColList.ToArray();
                    loClientcodecol.Value = ClientcodeColList.ToArray();
                    loScripcodecol.Value = ScripcodeColList.ToArray();
                    loDatecol.Value = DateColList.ToArray();
                    loSpanmarginvalue.Value = SpanmarginvalueColList.ToArray();
                    loExchangemarginvalue.Value = ExchangemarginvalueColList.ToArray();
                    loExpirydatecol.Value = ExpirydateColList.ToArray();

                    //'BIND PARAMETERS
                    loCmd.Parameters.Clear();
                    loCmd.Parameters.Add(loFirmnumbercol);
                    loCmd.Parameters.Add(loExchangecodecol);
                    loCmd.Parameters.Add(loClientcodecol);
                    loCmd.Parameters.Add(loScripcodecol);
                    loCmd.Parameters.Add(loDatecol);
                    loCmd.Parameters.Add(loSpanmarginvalue);
                    loCmd.Parameters.Add(loExchangemarginvalue);
                    loCmd.Parameters.Add(loExpirydatecol);
                    loCmd.ExecuteNonQuery();

                    // The parameters local to this insert are disposed once it has executed.
                    loScripcodecol?.Dispose();
                    loExpirydatecol?.Dispose();
                    loSpanmarginvalue?.Dispose();
                    loExchangemarginvalue?.Dispose();
                    loScripcodecol = null;
                    loExpirydatecol = null;
                    loSpanmarginvalue = null;
                    loExchangemarginvalue = null;
                }

                // Collateral postings are written only on full runs, after their earlier rows were
                // deleted above.
                if (tnOnlystorespan == 0)
                {
                    OracleParameter loMarginspanpercentage = new OracleParameter("li_Marginspanpercentage", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loCollmarginpercentage = new OracleParameter("li_Collmarginpercentage", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loVallan = new OracleParameter("li_Vallan", OracleDbType.Int32, 1, ParameterDirection.Input);
                    OracleParameter loBooktypecode = new OracleParameter("li_Booktypecode", OracleDbType.Char, 2, ParameterDirection.Input);
                    OracleParameter loDatevalue = new OracleParameter("li_Datevalue", OracleDbType.Date);
                    OracleParameter loCollcategory = new OracleParameter("li_Collcategory", OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loMultiplier = new OracleParameter("li_Multiplier", OracleDbType.Double);
                    OracleParameter loCollateraltype = new OracleParameter("li_Collateraltype", OracleDbType.Char, 1, ParameterDirection.Input);
                    OracleParameter loMarginvalue = new OracleParameter("li_Marginvalue", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loAvailmarginvalue = new OracleParameter("li_Availmarginvalue", OracleDbType.Double, 1, ParameterDirection.Input);
                    OracleParameter loSegmentcode = new OracleParameter("li_Segmentcode", OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loSeriescode = new OracleParameter("li_Seriescode", OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loClientgroup = new OracleParameter("li_Clientgroup", OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loExcessmargin = new OracleParameter("li_Excessmargin", OracleDbType.Double);

                    // The 40 and 41 statements differ only in the literal POSTINGTYPE. Both bind
                    // the same parameter objects, each to its own lists.
                    if (ClientcodeColList40.Count != 0)
                    {
                        lcSql = string.Empty;
                        lcSql = "INSERT INTO SPANMARGIN.COLLATERALPOSTING (POSTINGTYPE,FIRMNUMBER,MARGINSPANPERCENTAGE,COLLMARGINPERCENTAGE,EXCHANGECODE,VALLAN,";
                        lcSql += "BOOKTYPECODE,POSTINGDATE,COLLCATEGORY,CLICODE,MULTIPLIER,COLLATERALTYPE,MARGINVALUE,AVAILMARGINVALUE,SEGMENTCODE,";
                        lcSql += "SERIESCODE,CLIENTGROUP,ASSETCATEGORY,EXCESSMARGIN) VALUES (40,:li_Firmnumbercol,:li_Marginspanpercentage,";
                        lcSql += ":li_Collmarginpercentage,:li_Exchangecodecol,:li_Vallan,:li_Booktypecode,:li_Datevalue,:li_Collcategory,";
                        lcSql += ":li_Clientcodecol,:li_Multiplier,:li_Collateraltype,:li_Marginvalue,:li_Availmarginvalue,:li_Segmentcode,";
                        lcSql += ":li_Seriescode,:li_Clientgroup,:li_Customervarmargin,:li_Excessmargin)";

                        loCmd.CommandText = lcSql;
                        loCmd.CommandType = CommandType.Text;
                        loCmd.BindByName = true;
                        // The row count comes from the firm list. It equals the client list's
                        // count, because each posting adds to all eighteen lists of its type
                        // together.
                        loCmd.ArrayBindCount = Convert.ToInt16(FirmnumberColList40.Count);

                        loFirmnumbercol.Value = FirmnumberColList40.ToArray();
                        loMarginspanpercentage.Value = MarginspanpercentageColList40.ToArray();
                        loCollmarginpercentage.Value = CollmarginpercentageColList40.ToArray();
                        loExchangecodecol.Value = ExchangecodeColList40.ToArray();
                        loVallan.Value = VallanColList40.ToArray();
                        loBooktypecode.Value = BooktypecodeColList40.ToArray();
                        loDatevalue.Value = DateColList40.ToArray();
                        loCollcategory.Value = CollcategoryColList40.ToArray();
                        loClientcodecol.Value = ClientcodeColList40.ToArray();
                        loMultiplier.Value = MultiplierColList40.ToArray();
                        loCollateraltype.Value = CollateraltypeColList40.ToArray();
                        loMarginvalue.Value = MarginvalueColList40.ToArray();
                        loAvailmarginvalue.Value = AvailmarginvalueColList40.ToArray();
                        loSegmentcode.Value = SegmentcodeColList40.ToArray();
                        loSeriescode.Value = SeriescodeColList40.ToArray();
                        loClientgroup.Value = ClientgroupColList40.ToArray();
                        loCustomervarmargin.Value = AssetcategoryColList40.ToArray();
                        loExcessmargin.Value = ExcessmarginColList40.ToArray();

                        //'BIND PARAMETERS
                        loCmd.Parameters.Clear();
                        loCmd.Parameters.Add(loFirmnumbercol);
                        loCmd.Parameters.Add(loMarginspanpercentage);
                        loCmd.Parameters.Add(loCollmarginpercentage);
                        loCmd.Parameters.Add(loExchangecodecol);
                        loCmd.Parameters.Add(loVallan);
                        loCmd.Parameters.Add(loBooktypecode);
                        loCmd.Parameters.Add(loDatevalue);
                        loCmd.Parameters.Add(loCollcategory);
                        loCmd.Parameters.Add(loClientcodecol);
                        loCmd.Parameters.Add(loMultiplier);
                        loCmd.Parameters.Add(loCollateraltype);
                        loCmd.Parameters.Add(loMarginvalue);
                        loCmd.Parameters.Add(loAvailmarginvalue);
                        loCmd.Parameters.Add(loSegmentcode);
                        loCmd.Parameters.Add(loSeriescode);
                        loCmd.Parameters.Add(loClientgroup);
                        loCmd.Parameters.Add(loCustomervarmargin);
                        loCmd.Parameters.Add(loExcessmargin);
                        loCmd.ExecuteNonQuery();
                    }

                    if (ClientcodeColList41.Count != 0)
                    {
                        lcSql = string.Empty;
                        lcSql = "INSERT INTO SPANMARGIN.COLLATERALPOSTING (POSTINGTYPE,FIRMNUMBER,MARGINSPANPERCENTAGE,COLLMARGINPERCENTAGE,EXCHANGECODE,VALLAN,";
                        lcSql += "BOOKTYPECODE,POSTINGDATE,COLLCATEGORY,CLICODE,MULTIPLIER,COLLATERALTYPE,MARGINVALUE,AVAILMARGINVALUE,SEGMENTCODE,";
                        lcSql += "SERIESCODE,CLIENTGROUP,ASSETCATEGORY,EXCESSMARGIN) VALUES (41,:li_Firmnumbercol,:li_Marginspanpercentage,";
                        lcSql += ":li_Collmarginpercentage,:li_Exchangecodecol,:li_Vallan,:li_Booktypecode,:li_Datevalue,:li_Collcategory,";
                        lcSql += ":li_Clientcodecol,:li_Multiplier,:li_Collateraltype,:li_Marginvalue,:li_Availmarginvalue,:li_Segmentcode,";
                        lcSql += ":li_Seriescode,:li_Clientgroup,:li_Customervarmargin,:li_Excessmargin)";

                        loCmd.CommandText = lcSql;
                        loCmd.CommandType = CommandType.Text;
                        loCmd.BindByName = true;
                        loCmd.ArrayBindCount = Convert.ToInt16(FirmnumberColList41.Count);

                        loFirmnumbercol.Value = FirmnumberColList41.ToArray();
                        loMarginspanpercentage.Value = MarginspanpercentageColList41.ToArray();
                        loCollmarginpercentage.Value = CollmarginpercentageColList41.ToArray();
                        loExchangecodecol.Value = ExchangecodeColList41.ToArray();
                        loVallan.Value = VallanColList41.ToArray();
                        loBooktypecode.Value = BooktypecodeColList41.ToArray();
                        loDatevalue.Value = DateColList41.ToArray();
                        loCollcategory.Value = CollcategoryColList41.ToArray();
                        loClientcodecol.Value = ClientcodeColList41.ToArray();
                        loMultiplier.Value = MultiplierColList41.ToArray();
                        loCollateraltype.Value = CollateraltypeColList41.ToArray();
                        loMarginvalue.Value = MarginvalueColList41.ToArray();
                        loAvailmarginvalue.Value = AvailmarginvalueColList41.ToArray();
                        loSegmentcode.Value = SegmentcodeColList41.ToArray();
                        loSeriescode.Value = SeriescodeColList41.ToArray();
                        loClientgroup.Value = ClientgroupColList41.ToArray();
                        loCustomervarmargin.Value = AssetcategoryColList41.ToArray();
                        loExcessmargin.Value = ExcessmarginColList41.ToArray();

                        //'BIND PARAMETERS
                        loCmd.Parameters.Clear();
                        loCmd.Parameters.Add(loFirmnumbercol);
                        loCmd.Parameters.Add(loMarginspanpercentage);
                        loCmd.Parameters.Add(loCollmarginpercentage);
                        loCmd.Parameters.Add(loExchangecodecol);
                        loCmd.Parameters.Add(loVallan);
                        loCmd.Parameters.Add(loBooktypecode);
                        loCmd.Parameters.Add(loDatevalue);
                        loCmd.Parameters.Add(loCollcategory);
                        loCmd.Parameters.Add(loClientcodecol);
                        loCmd.Parameters.Add(loMultiplier);
                        loCmd.Parameters.Add(loCollateraltype);
                        loCmd.Parameters.Add(loMarginvalue);
                        loCmd.Parameters.Add(loAvailmarginvalue);
                        loCmd.Parameters.Add(loSegmentcode);
                        loCmd.Parameters.Add(loSeriescode);
                        loCmd.Parameters.Add(loClientgroup);
                        loCmd.Parameters.Add(loCustomervarmargin);
                        loCmd.Parameters.Add(loExcessmargin);
                        loCmd.ExecuteNonQuery();
                    }

                    // The posting parameters are disposed whether or not either insert ran,
                    // because they were created at the top of this block.
                    loMarginspanpercentage?.Dispose();
                    loCollmarginpercentage?.Dispose();
                    loVallan?.Dispose();
                    loBooktypecode?.Dispose();
                    loDatevalue?.Dispose();
                    loCollcategory?.Dispose();
                    loMultiplier?.Dispose();
                    loCollateraltype?.Dispose();
                    loMarginvalue?.Dispose();
                    loAvailmarginvalue?.Dispose();
                    loSegmentcode?.Dispose();
                    loSeriescode?.Dispose();
                    loClientgroup?.Dispose();
                    loExcessmargin?.Dispose();
                    loMarginspanpercentage = null;
                    loCollmarginpercentage = null;
                    loVallan = null;
                    loBooktypecode = null;
                    loDatevalue = null;
                    loCollcategory = null;
                    loMultiplier = null;
                    loCollateraltype = null;
                    loMarginvalue = null;
                    loAvailmarginvalue = null;
                    loSegmentcode = null;
                    loSeriescode = null;
                    loClientgroup = null;
                    loExcessmargin = null;
                }

                loFirmnumbercol?.Dispose();
                loExchangecodecol?.Dispose();
                loClientcodecol?.Dispose();
                loDatecol?.Dispose();
                loCustomervarmargin?.Dispose();
                loActivecontracts?.Dispose();
                
                loFirmnumbercol = null;
                loExchangecodecol = null;
                loClientcodecol = null;
                loDatecol = null;
                loCustomervarmargin = null;
                loActivecontracts = null;

                // The commit runs only after every delete and insert has succeeded. Any exception
                // before this point undoes them all in the catch block.
                loTran.Commit();
                loTran?.Dispose();
                loTran = null;

                loCmd?.Parameters?.Clear();
                loCmd?.Dispose();
                loCmd = null;

                // Copies are returned because the working tables are cleared and disposed right
                // after. tblCollateralused holds the benefit rows together with AVAILBENMARGINS.
                tblSpantobelevied = curSpantobelevied.Copy();
                tblCollateralused = curBenmargins.Copy();

                // The working tables are emptied and disposed, and the returned copies do not
                // depend on them.
                curSpantobelevied?.Rows?.Clear();
                curSpantobelevied?.Dispose();
                curSpantobelevied = null;

                curBenmargins?.Rows?.Clear();
                curBenmargins?.Dispose();
                curBenmargins = null;

                loClientmaster?.Rows?.Clear();
                loClientmaster?.Dispose();
                loClientmaster = null;

                curClientspanscrip?.Rows?.Clear();
                curClientspanscrip?.Dispose();
                curClientspanscrip = null;

                curClientspansfile?.Rows?.Clear();
                curClientspansfile?.Dispose();
                curClientspansfile = null;

                curCustodianmaster?.Rows?.Clear();
                curCustodianmaster?.Dispose();
                curCustodianmaster = null;

                tmpclfilepositiontable?.Rows?.Clear();
                tmpclfilepositiontable?.Dispose();
                tmpclfilepositiontable = null;

                curSettlementmaster?.Rows?.Clear();
                curSettlementmaster?.Dispose();
                curSettlementmaster = null;

                curClientscripspantobelevied?.Rows?.Clear();
                curClientscripspantobelevied?.Dispose();
                curClientscripspantobelevied = null;


                ////clearing major globale variables
                FirmnumberColList40?.Clear();
                // The column lists are cleared and dropped here, and nothing reads them after this
                // point.
                MarginspanpercentageColList40?.Clear();
                CollmarginpercentageColList40?.Clear();
                ExchangecodeColList40?.Clear();
                BooktypecodeColList40?.Clear();
                VallanColList40?.Clear();
                DateColList40?.Clear();
                CollcategoryColList40?.Clear();
                ClientcodeColList40?.Clear();
                MultiplierColList40?.Clear();
                CollateraltypeColList40?.Clear();
                MarginvalueColList40?.Clear();
                AvailmarginvalueColList40?.Clear();
                SegmentcodeColList40?.Clear();
                SeriescodeColList40?.Clear();
                ClientgroupColList40?.Clear();
                AssetcategoryColList40?.Clear();
                ExcessmarginColList40?.Clear();
                FirmnumberColList41?.Clear();
                MarginspanpercentageColList41?.Clear();
                CollmarginpercentageColList41?.Clear();
                ExchangecodeColList41?.Clear();
                BooktypecodeColList41?.Clear();
                VallanColList41?.Clear();
                DateColList41?.Clear();
                CollcategoryColList41?.Clear();
                ClientcodeColList41?.Clear();
                MultiplierColList41?.Clear();
                CollateraltypeColList41?.Clear();
                MarginvalueColList41?.Clear();
                AvailmarginvalueColList41?.Clear();
                SegmentcodeColList41?.Clear();
                SeriescodeColList41?.Clear();
                ClientgroupColList41?.Clear();
                AssetcategoryColList41?.Clear();
                ExcessmarginColList41?.Clear();

                FirmnumberColList40 = null;
                MarginspanpercentageColList40 = null;
                CollmarginpercentageColList40 = null;
                ExchangecodeColList40 = null;
                BooktypecodeColList40 = null;
                VallanColList40 = null;
                DateColList40 = null;
                CollcategoryColList40 = null;
                ClientcodeColList40 = null;
                MultiplierColList40 = null;
                CollateraltypeColList40 = null;
                MarginvalueColList40 = null;
                AvailmarginvalueColList40 = null;
                SegmentcodeColList40 = null;
                SeriescodeColList40 = null;
                ClientgroupColList40 = null;
                AssetcategoryColList40 = null;
                ExcessmarginColList40 = null;
                FirmnumberColList41 = null;
                MarginspanpercentageColList41 = null;
                CollmarginpercentageColList41 = null;
                ExchangecodeColList41 = null;
                BooktypecodeColList41 = null;
                VallanColList41 = null;
                DateColList41 = null;
                CollcategoryColList41 = null;
                ClientcodeColList41 = null;
                MultiplierColList41 = null;
                CollateraltypeColList41 = null;
                MarginvalueColList41 = null;
                AvailmarginvalueColList41 = null;
                SegmentcodeColList41 = null;
                SeriescodeColList41 = null;
                ClientgroupColList41 = null;
                AssetcategoryColList41 = null;
                ExcessmarginColList41 = null;

                li_Firmnumbercol2?.Clear();
                li_Exchangecodecol2?.Clear();
                li_Clientcodecol2?.Clear();
                li_Datecol2?.Clear();
                li_Benefitmarginvalue2?.Clear();
                li_Customervarmargin2?.Clear();

                li_Firmnumbercol2 = null;
                li_Exchangecodecol2 = null;
                li_Clientcodecol2 = null;
                li_Datecol2 = null;
                li_Benefitmarginvalue2 = null;
                li_Customervarmargin2 = null;

                li_Firmnumbercol?.Clear();
                li_Exchangecodecol?.Clear();
                li_Clientcodecol?.Clear();
                li_Datecol?.Clear();
                li_Spanmarginvalue?.Clear();
                li_Exchangemarginvalue?.Clear();
                li_Assetcategory?.Clear();
                li_Activecontracts?.Clear();
                li_Originalmarginvalue?.Clear();
                li_Additionalmarginvalue?.Clear();
                FirmnumberColList?.Clear();
                ExchangecodeColList?.Clear();
                ClientcodeColList?.Clear();
                ScripcodeColList?.Clear();
                DateColList?.Clear();
                SpanmarginvalueColList?.Clear();
                ExchangemarginvalueColList?.Clear();
                ExpirydateColList?.Clear();

                li_Firmnumbercol = null;
                li_Exchangecodecol = null;
                li_Clientcodecol = null;
                li_Datecol = null;
                li_Spanmarginvalue = null;
                li_Exchangemarginvalue = null;
                li_Assetcategory = null;
                li_Activecontracts = null;
                li_Originalmarginvalue = null;
                li_Additionalmarginvalue = null;
                FirmnumberColList = null;
                ExchangecodeColList = null;
                ClientcodeColList = null;
                ScripcodeColList = null;
                DateColList = null;
                SpanmarginvalueColList = null;
                ExchangemarginvalueColList = null;
                ExpirydateColList = null;

                // llSuccess becomes true only after the commit and the copies have succeeded.
                llSuccess = true;
            }
            catch (Exception loException)
            {
                // lnErrorline stays 0 when the stack trace carries no line information. The parse
                // below reads the number after the last ":line", that of this method's frame.
                int lnErrorline = 0;
                // The $ anchor matches only at the end of the trace, so only a trace whose final
                // frame ends with a line number is parsed.
                if (Regex.IsMatch(loException.StackTrace, @":line \d+$"))
                {
                    if (Regex.Match(loException.StackTrace, @":line \d+$").Index > 0)
                    {
                        lnErrorline = Convert.ToInt32(loException.StackTrace.Substring(loException.StackTrace.LastIndexOf(":line") + 6));
                    }
                }
                // The message starts with "ER - " instead of "OK", so a caller checking the first
                // two characters sees the failure. It also names this method and the parsed
                // number.
                loLdcommon.gcErrormessage = "ER - " + loException.Message + Environment.NewLine + "Method Name -" + MethodBase.GetCurrentMethod().Name + "  Line No - " + lnErrorline;
                // The log entry carries the last SQL text built and the last client code from the
                // SPAN loop, to help locate the failing step.
                loLdcommon.WriteToErrorLog("Calc margin scriptwise", loException.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSql + " | " + lcClientcode );
                if (loStreamreader != null)
                    loStreamreader.Close();
                // Rollback is attempted only while the transaction still reports a connection.
                if (loTran.Connection != null)
                    loTran.Rollback();
                // The connection is closed here and disposed again in the finally block.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                llSuccess = false;
            }

            finally
            {
                // This runs after every exit from the try, including its early returns and the
                // commit, so loLdcommon always ends with no adapter and a null connection. Only
                // the two returns before the try skip it.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
            return llSuccess;
        }
       

    }
}
