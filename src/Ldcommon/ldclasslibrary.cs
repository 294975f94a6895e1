/*
 * Holds one user's session for the business classes and offers the shared steps they use around a
 * job. The connection must be opened by the caller before any method here runs a command. Reads go
 * through moDataadapter, which each call replaces, and outcomes are reported either through
 * gcErrormessage or through a returned string or number. Parameters are added in the same order as
 * their placeholders appear, since commands bind by position.
 */
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    /// <summary>
    /// The session that a front end hands to the business classes: the open connection, the shared data adapter,
    /// the user's session values and the message of the last call.
    /// </summary>
    public class ldclasslibrary
    {
        /// <summary>
        /// Must already be open; nothing here opens or closes it.
        /// </summary>
        public OracleConnection gcConn;
        /// <summary>
        /// Shared by every read that takes this session, so it only ever holds the adapter of the
        /// most recent query.
        /// </summary>
        public OracleDataAdapter moDataadapter;
        /// <summary>
        /// Carries the message of the last call that set it; methods that succeed without setting
        /// it leave an older message in place.
        /// </summary>
        public string gcErrormessage = string.Empty;
        /// <summary>
        /// Scopes the lock check and the import statistics rows to one firm.
        /// </summary>
        public string gcFirmnumber = string.Empty;
        public string gcUserid = string.Empty;
        public string gcLoginipaddress = string.Empty;
        public string gcFinancialyear = string.Empty;

        /// <summary>
        /// Appends an entry to Errorlog.txt in the temp folder. It writes to a file, not to the database, because it
        /// is called from inside failing transactions.
        /// </summary>
        public void WriteToErrorLog(string tcModule, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcUserid, string tcDetail)
        {
            // Each entry is a header line of time, module, firm and user separated by " | ", then
            // the message, detail and stack trace on their own lines and a blank line; a failure
            // to write the file is not caught here.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "Errorlog.txt"), DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") + " | " + tcModule + " | " + tcFirmnumber + " | " + tcUserid + Environment.NewLine
                + tcMessage + Environment.NewLine + tcDetail + Environment.NewLine + tcStacktrace + Environment.NewLine + Environment.NewLine);
        }

        public bool Createdirectory(string tcPath)
        {
            try
            {
                // Succeeds as well when the folder already exists, so callers can call it before
                // every write.
                Directory.CreateDirectory(tcPath);
                return true;
            }
            catch (Exception loException)
            {
                gcErrormessage = "Cannot create the directory " + tcPath + " : " + loException.Message;
                // The reason goes to gcErrormessage, so a caller that sees false reads the message
                // there.
                return false;
            }
        }

        /// <summary>
        /// Returns 1 when PROCESSLOCK holds no lock of the firm on the process for this exchange, book type,
        /// settlement and date; otherwise says so in gcErrormessage and returns 0.
        /// </summary>
        public int checklockstatus(string tcProcessname, string tcExchangecode, string tcBooktypecode, int tnSettlementnumber, string tcSegmentcode, DateTime tdProcessdate, bool tlLockprocess)
        {
            // Not wrapped in a handler, so a database error reaches the caller as an exception
            // rather than as a message.
            DataTable ltblProcesslock = new DataTable();
            moDataadapter = new OracleDataAdapter("SELECT PROCESSNAME FROM PROCESSLOCK WHERE FIRMNUMBER=:FIRMNUMBER AND PROCESSNAME=:PROCESSNAME"
                + " AND EXCHANGECODE=:EXCHANGECODE AND BOOKTYPECODE=:BOOKTYPECODE AND SETTLEMENTNUMBER=:SETTLEMENTNUMBER AND PROCESSDATE=:PROCESSDATE", gcConn);
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("FIRMNUMBER", gcFirmnumber));
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("PROCESSNAME", tcProcessname));
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("EXCHANGECODE", tcExchangecode));
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("BOOKTYPECODE", tcBooktypecode));
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SETTLEMENTNUMBER", tnSettlementnumber));
            moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("PROCESSDATE", tdProcessdate));
            // Fill returns the number of rows read: no matching lock row means the process may
            // run.
            if (moDataadapter.Fill(ltblProcesslock) == 0)
            {
                return 1;
            }
            // For example, a lock on settlement 501 gives a message naming that settlement and the
            // date in dd-MMM-yyyy form.
            gcErrormessage = "Process " + tcProcessname + " is locked for exchange " + tcExchangecode + " settlement " + tnSettlementnumber + " on " + tdProcessdate.ToString("dd-MMM-yyyy");
            return 0;
        }

        /// <summary>
        /// Stores one USERIMPORTFILESSTAT row for an imported file; returns "OK", or the error.
        /// </summary>
        public string setUserImportFilesstat(DateTime tdImportdate, string tcFiletype, string tcFilename, string tcExchangecode, string tcBooktypecode, int tnVallan,
            int tnRecordsread, int tnRecordsimported, long tnFilesize, DateTime tdFiledatetime, int tnRecordsrejected, double tnTotalamount)
        {
            try
            {
                // Runs on the session's connection with no transaction attached, so the row stands
                // whether or not the caller's own transaction later commits.
                OracleCommand loOraclecommand = gcConn.CreateCommand();
                loOraclecommand.CommandText = "INSERT INTO USERIMPORTFILESSTAT (FIRMNUMBER,USERID,IMPORTDATE,FILETYPE,FILENAME,EXCHANGECODE,BOOKTYPECODE,VALLAN,"
                    + "RECORDSREAD,RECORDSIMPORTED,FILESIZE,FILEDATETIME,RECORDSREJECTED,TOTALAMOUNT) VALUES (:FIRMNUMBER,:USERID,:IMPORTDATE,:FILETYPE,:FILENAME,"
                    + ":EXCHANGECODE,:BOOKTYPECODE,:VALLAN,:RECORDSREAD,:RECORDSIMPORTED,:FILESIZE,:FILEDATETIME,:RECORDSREJECTED,:TOTALAMOUNT)";
                // These Add calls follow the placeholder order of the INSERT exactly; moving one
                // would put its value into another column.
                loOraclecommand.Parameters.Add("FIRMNUMBER", gcFirmnumber);
                loOraclecommand.Parameters.Add("USERID", gcUserid);
                loOraclecommand.Parameters.Add("IMPORTDATE", tdImportdate);
                loOraclecommand.Parameters.Add("FILETYPE", tcFiletype);
                loOraclecommand.Parameters.Add("FILENAME", tcFilename);
                loOraclecommand.Parameters.Add("EXCHANGECODE", tcExchangecode);
                loOraclecommand.Parameters.Add("BOOKTYPECODE", tcBooktypecode);
                loOraclecommand.Parameters.Add("VALLAN", tnVallan);
                loOraclecommand.Parameters.Add("RECORDSREAD", tnRecordsread);
                loOraclecommand.Parameters.Add("RECORDSIMPORTED", tnRecordsimported);
                loOraclecommand.Parameters.Add("FILESIZE", tnFilesize);
                loOraclecommand.Parameters.Add("FILEDATETIME", tdFiledatetime);
                loOraclecommand.Parameters.Add("RECORDSREJECTED", tnRecordsrejected);
                loOraclecommand.Parameters.Add("TOTALAMOUNT", tnTotalamount);
                loOraclecommand.ExecuteNonQuery();
                loOraclecommand.Dispose();
                return "OK";
            }
            catch (Exception loException)
            {
                // Only the message text is returned; gcErrormessage is left as it was, so callers
                // must test the returned string against "OK".
                return loException.Message;
            }
        }
    }
}
