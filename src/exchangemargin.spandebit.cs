/*
 * Turns rows read from an XML file into a caret-delimited text file of journal and reversal
 * voucher lines, writing four lines for each row whose BALANCEAMOUNT is nonzero. Before writing,
 * it requires an open Oracle connection on the shared ldclasslibrary object, a 64-bit process on a
 * 64-bit OS, a creatable output folder, an existing XML file and a journal date strictly earlier
 * than the reversal date. For each qualifying row it queries ACCOUNTSFIRMSERIES twice and builds
 * the voucher numbers from the returned serial. Outcome and messages go back through the bool
 * result and loLdcommon.gcErrormessage, and the finally block disposes and nulls the shared
 * adapter and connection, so each call consumes the connection.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Ldcommon;

using BLL;
using System.Diagnostics;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;

namespace spanmargin
{
    public partial class exchangemargin : BllDisposable
    {
        /// <summary>
        /// Returns true with tcOutputfile set to the written file path, or false with
        /// gcErrormessage set; on success gcErrormessage holds a record count instead of an error.
        /// </summary>
        public bool Saveexchangespandebit(ldclasslibrary loLdcommon, int tnDatasessionid, string tcFilepath,
                                  string tcSeriescode, string tcSeriestag, string tcExchcode,
                                  string tcNarrationline1, string tcNarrationline2, string tcNarrationline3,
                                  string tcNarrationline4, string tcSpecialjv, string tcOffsetaccount,
                                  DateTime tdJournaldate, DateTime tdReversaldate, out string tcOutputfile,
                                  string tcXmlfile)
        {
            // lcQuery is declared outside the try so the catch block can pass the last query text
            // to the error log.
            string lcQuery = string.Empty, lcFilepath = string.Empty, lcPath
                    , lcVouchernumber = string.Empty, lcVouchertype = string.Empty
                    , lcOriginalvouchertype = string.Empty;

            DataTable loDatatable = null, loFirmseries = null;
            // Held outside the try so the catch block can dispose a writer left open by an
            // exception.
            StreamWriter loSw = null;

            int lnCount;

            try
            {
                // The out parameter is assigned first so every early return below leaves it null.
                tcOutputfile = null;

                // BEGIN - Check the database connection
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Database Connection lost...";
                    return false;
                }
                // END - Check the database connection

                // BEGIN - Check the Directory where the file has to be present, if not create the directory
                if (Environment.Is64BitOperatingSystem)
                {
                    // A 32-bit process on a 64-bit OS is rejected; a 32-bit OS passes this check
                    // untouched.
                    if (Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "You are using 64 Bit operating system with 32 Bit application...! So Utility may not work in this system, please contact support team...";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();

                        return false;
                    }
                }
                // A blank or whitespace-only path falls back to the user's temp folder.
                if (tcFilepath.Trim() == "")
                    lcFilepath = Path.GetTempPath();
                else
                    lcFilepath = tcFilepath.Trim();

                // Createdirectory is expected to set its own error message, since none is set here
                // before returning.
                if (loLdcommon.Createdirectory(lcFilepath) == false)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    return false;
                }
                // END - Check the Directory where the file has to be present, if not create the directory


                if (File.Exists(tcXmlfile) == false)
                {
                    loLdcommon.gcErrormessage = "File" + " " + tcXmlfile + " not found...!";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    return false;
                }


                // Compare returns 0 for equal dates, so the same date for journal and reversal is
                // also rejected.
                if (DateTime.Compare(tdJournaldate, tdReversaldate) >= 0)
                {
                    loLdcommon.gcErrormessage = "Journal Date should be before the Reversal Date...!";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    return false;
                }

                // Exportable data loaded into datatable for further use
                loDatatable = new DataTable();
                // ReadXml infers the schema from the file; a missing BALANCEAMOUNT, VOUCHERTYPE or
                // ORIGINALVOUCHERTYPE column surfaces later as an exception in the loop and ends
                // in the catch block.
                loDatatable.ReadXml(tcXmlfile);

                // When there are no data to save
                if (loDatatable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No data to Export...!";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    // The file has not been created yet on this path, so only the loaded table
                    // needs releasing.
                    loDatatable?.Dispose();
                    loDatatable = null;
                    return false;
                    
                }

                loDatatable.TableName = "ConsolidatedExchange";

                loFirmseries = new DataTable();
                loSw = null;

                // Filename along with the path created as per given name
                lcPath = lcFilepath + "\\" + DateTime.Now.ToString("ddMMMyyyyHHmmss") + ".txt";
                // The name is the current time to the second, so two runs within the same second
                // into the same folder would target the same file.
                loSw = new StreamWriter(lcPath);

                lcVouchertype = string.Empty;
                lcOriginalvouchertype = string.Empty;
                lnCount = 0;
                lcVouchernumber = string.Empty;

                // BEGIN - MAIN FOR LOOP
                for (int lnRow = 0; lnRow <= loDatatable.Rows.Count - 1; lnRow++)
                {
                    // Rows with a zero balance produce no output; an empty or non-numeric value
                    // throws here and the method returns false through the catch block.
                    if (Convert.ToDouble(loDatatable.Rows[lnRow]["BALANCEAMOUNT"]) != 0.0)
                    {
                        // The table is reused for every query, so clearing it keeps Rows[0] tied
                        // to the current result.
                        loFirmseries.Clear();
                        // The serial is converted with a seven-digit format and a '.' decimal
                        // character, then cast to CHAR(7), so a value such as 125 comes back
                        // padded to seven characters.
                        lcQuery = "SELECT CAST(TO_NUMBER(VOUCHERSERIAL,'9999999',";
                        lcQuery = lcQuery + "'NLS_NUMERIC_CHARACTERS=''.''') AS CHAR(7)) AS VOUCHERNUMBER " +
                            " FROM ACCOUNTSFIRMSERIES WHERE FIRMNUMBER = :FIRMNUMBER" +
                            " AND YEARMONTH = ";
                        lcQuery = lcQuery + ":YEARMONTH AND VOUCHERSERIALCODE = " +
                            ":SERIESCODE AND VOUCHERSERIALTAG = :SERIESTAG";
                        // END - Set the query

                        // BEGIN - Fire the QUERY and fill in Datadapter
                        loLdcommon.moDataadapter = new OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                        // The Oracle provider binds by position unless BindByName is set, so these
                        // four Add calls must stay in the same order as the placeholders in the
                        // query.
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("FIRMNUMBER", loLdcommon.gcFirmnumber));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("YEARMONTH", loLdcommon.gcFinancialyear));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SERIESCODE", tcSeriescode));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SERIESTAG", tcSeriestag));
                        loLdcommon.moDataadapter.Fill(loFirmseries);
                        // Without a matching series row no voucher number can be built; the text
                        // file already created at lcPath stays on disk and tcOutputfile stays
                        // null.
                        if (loFirmseries.Rows.Count == 0)
                        {
                            if (loSw != null)
                                loSw.Close();

                            loLdcommon.gcErrormessage = "Error in Series Code and Tag. Check with Accounts Firm Serieses...!";
                            if (loLdcommon.gcConn.State == ConnectionState.Open)
                                loLdcommon.gcConn.Close();

                            loSw?.Dispose();
                            loSw = null;
                            loFirmseries?.Dispose();
                            loFirmseries = null;
                            loDatatable?.Dispose();
                            loDatatable = null;
                            return false;
                            
                        }
                        // Worked example: serial "125    " parses to 125 (trailing spaces are
                        // allowed), minus 1 gives "124"; with series code "JV" the result is "JV
                        // " plus "0000124", a 12-character number.
                        lcVouchernumber = Convert.ToString(Convert.ToInt32(loFirmseries.Rows[0]["VOUCHERNUMBER"]) - 1).Trim();
                        lcVouchernumber = tcSeriescode.PadRight(5, ' ') + lcVouchernumber.PadLeft(7, '0');
                        // Both voucher types are read once per row and reused for the reversal
                        // pair below.
                        lcOriginalvouchertype = Convert.ToString(loDatatable.Rows[lnRow]["ORIGINALVOUCHERTYPE"]);
                        lcVouchertype = Convert.ToString(loDatatable.Rows[lnRow]["VOUCHERTYPE"]);

                        // First journal line carries the original voucher type in the account
                        // position; fields are voucher number, journal date, exchange code,
                        // voucher type, special JV flag, account, amount rounded to two places
                        // (1234.567 becomes 1234.57), four narrations, a "*" field and lnCount,
                        // each followed by "^".
                        loSw.WriteLine(lcVouchernumber + "^" + tdJournaldate.ToString("dd/MMM/yyyy") + "^" + tcExchcode + "^" + lcVouchertype + "^" + tcSpecialjv + "^" + lcOriginalvouchertype + "^" + Math.Round(Convert.ToDouble(loDatatable.Rows[lnRow]["BALANCEAMOUNT"]), 2) + "^" + tcNarrationline1 + "^" +
                            tcNarrationline2 + "^" + tcNarrationline3 + "^" + tcNarrationline4 + "^" + "*" + "^" + lnCount + "^");
                        // Second journal line uses the offset account and inserts a "!" field
                        // after the amount, so its narrations sit one field later than on the
                        // first line.
                        loSw.WriteLine(lcVouchernumber + "^" + tdJournaldate.ToString("dd/MMM/yyyy") + "^" + tcExchcode + "^" + lcVouchertype + "^" + tcSpecialjv + "^" + tcOffsetaccount + "^" + Math.Round(Convert.ToDouble(loDatatable.Rows[lnRow]["BALANCEAMOUNT"]), 2) + "^" + "!" + "^" + tcNarrationline1 + "^" +
                            tcNarrationline2 + "^" + tcNarrationline3 + "^" + tcNarrationline4 + "^" + "*" + "^" + lnCount + "^");

                        // The reversal pair repeats the same query and parameters and takes its
                        // voucher number from whatever serial this second fetch returns.
                        loFirmseries.Clear();
                        lcQuery = "SELECT CAST(TO_NUMBER(VOUCHERSERIAL,'9999999',";
                        lcQuery = lcQuery + "'NLS_NUMERIC_CHARACTERS=''.''') AS CHAR(7)) AS VOUCHERNUMBER " +
                            " FROM ACCOUNTSFIRMSERIES WHERE FIRMNUMBER = :FIRMNUMBER" +
                            " AND YEARMONTH = ";
                        lcQuery = lcQuery + ":YEARMONTH AND VOUCHERSERIALCODE = " +
                            ":SERIESCODE AND VOUCHERSERIALTAG = :SERIESTAG";
                        // END - Set the query

                        //BEGIN - Fire the SQL
                        loLdcommon.moDataadapter = new OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("FIRMNUMBER", loLdcommon.gcFirmnumber));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("YEARMONTH", loLdcommon.gcFinancialyear));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SERIESCODE", tcSeriescode));
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SERIESTAG", tcSeriestag));
                        loLdcommon.moDataadapter.Fill(loFirmseries);
                        if (loFirmseries.Rows.Count == 0)
                        {
                            if (loSw != null)
                                loSw.Close();

                            loLdcommon.gcErrormessage = "Error in Series Code and Tag. Check with Accounts Firm Serieses...!";
                            if (loLdcommon.gcConn.State == ConnectionState.Open)
                                loLdcommon.gcConn.Close();

                            loSw?.Dispose();
                            loSw = null;
                            loFirmseries?.Dispose();
                            loFirmseries = null;
                            loDatatable?.Dispose();
                            loDatatable = null;
                            return false;
                            

                        }
                        // Same derivation as the journal pair: fetched serial minus one,
                        // left-padded to seven digits after the five-wide series code.
                        lcVouchernumber = Convert.ToString(Convert.ToInt32(loFirmseries.Rows[0]["VOUCHERNUMBER"]) - 1).Trim();
                        lcVouchernumber = tcSeriescode.PadRight(5, ' ') + lcVouchernumber.PadLeft(7, '0');
                        // Reversal lines use the reversal date, and the "!" field now sits on the
                        // original-voucher-type line rather than the offset-account line.
                        loSw.WriteLine(lcVouchernumber + "^" + tdReversaldate.ToString("dd/MMM/yyyy") + "^" + tcExchcode + "^" + lcVouchertype + "^" + tcSpecialjv + "^" + lcOriginalvouchertype + "^" + Math.Round(Convert.ToDouble(loDatatable.Rows[lnRow]["BALANCEAMOUNT"]), 2) + "^" + "!" + "^" +
                            tcNarrationline1 + "^" + tcNarrationline2 + "^" + tcNarrationline3 + "^" + tcNarrationline4 + "^" + "*" + "^" + lnCount + "^");
                        // Second reversal line uses the offset account without the "!" field,
                        // mirroring the first journal line.
                        loSw.WriteLine(lcVouchernumber + "^" + tdReversaldate.ToString("dd/MMM/yyyy") + "^" + tcExchcode + "^" + lcVouchertype + "^" + tcSpecialjv + "^" + tcOffsetaccount + "^" + Math.Round(Convert.ToDouble(loDatatable.Rows[lnRow]["BALANCEAMOUNT"]), 2) + "^" + tcNarrationline1 + "^" +
                            tcNarrationline2 + "^" + tcNarrationline3 + "^" + tcNarrationline4 + "^" + "*" + "^" + lnCount + "^");
                    }
                }
                // END - MAIN FOR LOOP
                if (loSw != null)
                    loSw.Close();
                // Dispose after Close is harmless and leaves loSw null so nothing later touches
                // the closed writer.
                loSw?.Dispose();
                loSw = null;
                loFirmseries?.Dispose();
                loFirmseries = null;

                // For displaying the filename where data has found, for further rferences
                tcOutputfile = lcPath;

                // Closing the connection
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                // The count is every row read from the XML, including zero-balance rows that wrote
                // nothing.
                loLdcommon.gcErrormessage = "No. of records found: " + loDatatable.Rows.Count;
                loDatatable?.Dispose();
                loDatatable = null;
                // For SUCCESS
                return true;
                // END - For SUCCESS
            }
            // BEGIN - Exception handling
            catch (Exception loEx)
            {
                // Ends up holding everything after the first ":line " in the stack trace, for
                // example "170" followed by any remaining trace frames.
                string lcStrLinenum = string.Empty;
                if (System.Text.RegularExpressions.Regex.IsMatch(loEx.StackTrace, ":line "))
                {
                    // Match and IndexOf both find the first ":line ", so the substring starts at
                    // the same place the regex located.
                    if (System.Text.RegularExpressions.Regex.Match(loEx.StackTrace, ":line ").Index > 0)
                    {
                        lcStrLinenum = Convert.ToString(loEx.StackTrace.Substring(loEx.StackTrace.IndexOf(":line ", 0) + 6));       
                    }
                }
                // GetCurrentMethod here names this method, so the message reads "Method:
                // Saveexchangespandebit" plus the extracted line text.
                loLdcommon.gcErrormessage = "Error: " + loEx.Message + Environment.NewLine + "Method: " + MethodBase.GetCurrentMethod().Name + " " + lcStrLinenum;
                // lcQuery is empty if the failure came before the loop, otherwise it is the last
                // query built.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, loEx.StackTrace, loLdcommon.gcErrormessage, "", "ERROR", lcQuery);
                // End - Error log

                loSw?.Dispose();

                // Closing the connection
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                // Reassigned because the try block may have exited after tcOutputfile was set.
                tcOutputfile = null;
                return false;
            }
            // END - Exception handling
            finally
            {
                // Runs after every return above, success or failure, so the shared adapter left on
                // loLdcommon by the loop is released here.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;

                // The connection is disposed and set to null on every path, so the caller must
                // give loLdcommon a new open connection before the next call.
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
