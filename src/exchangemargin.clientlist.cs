/*
 * Reads the client list of the session's firm from CLIENTMASTER for the margin classes. Only
 * option 17 runs a query; the session's moDataadapter is replaced and gcErrormessage reports the
 * outcome.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace spanmargin
{
    public partial class exchangemargin : BLL.BllDisposable
    {
        /// <summary>
        /// Option 17 reads the firm's clients from CLIENTMASTER. gcErrormessage starts with "OK" on success and holds
        /// the error otherwise.
        /// </summary>
        DataTable getClientlisttable(int tnOption, Ldcommon.ldclasslibrary loLdcommon, string tcClientcode, string tcClientgroup, string tcBranchcode)
        {
            DataTable ltblClientlist = new DataTable();
            // Any other option returns an empty table without columns, so callers that read
            // columns must check the message first.
            if (tnOption != 17)
            {
                loLdcommon.gcErrormessage = "Client list option " + tnOption + " is not known";
                return ltblClientlist;
            }
            try
            {
                // Client code, group and branch arguments do not narrow this query; every client
                // of the firm is read.
                loLdcommon.moDataadapter = new OracleDataAdapter("SELECT * FROM CLIENTMASTER WHERE FIRMNUMBER=:FIRMNUMBER", loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("FIRMNUMBER", loLdcommon.gcFirmnumber));
                loLdcommon.moDataadapter.Fill(ltblClientlist);
                loLdcommon.gcErrormessage = "OK";
            }
            catch (Exception loException)
            {
                loLdcommon.gcErrormessage = "Error : " + loException.Message;
            }
            return ltblClientlist;
        }
    }
}
