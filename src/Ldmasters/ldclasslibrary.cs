using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Ldmasters
{
    public class ldclasslibrary
    {
        /// <summary>
        /// The lookup of the product's hidden message texts; this library holds none of them, so it returns the
        /// message number as text.
        /// </summary>
        public static string mixedcase(int tnMessagenumber)
        {
            return tnMessagenumber.ToString();
        }

        /// <summary>
        /// Reads the firm's custodians (EXCHANGECODE, CPID) from CUSTODIANMASTER. gcErrormessage starts with "OK" on
        /// success and holds the error otherwise.
        /// </summary>
        public DataTable getCustodianmaster(int tnUsercategorycode, int tnDatasessionid, string tcCpid, string tcExchangecode, string tcBooktypecode,
            Ldcommon.ldclasslibrary loLdcommon)
        {
            DataTable ltblCustodianmaster = new DataTable();
            try
            {
                loLdcommon.moDataadapter = new OracleDataAdapter("SELECT * FROM CUSTODIANMASTER WHERE FIRMNUMBER=:FIRMNUMBER", loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("FIRMNUMBER", loLdcommon.gcFirmnumber));
                loLdcommon.moDataadapter.Fill(ltblCustodianmaster);
                loLdcommon.gcErrormessage = "OK";
            }
            catch (Exception loException)
            {
                loLdcommon.gcErrormessage = "Error : " + loException.Message;
            }
            return ltblCustodianmaster;
        }
    }
}
