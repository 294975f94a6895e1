/*
 * Reads open positions with their instrument details for callers that pass their own filter text.
 * It replaces the session's moDataadapter and reports through gcErrormessage.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace tranpluspos
{
    public class tranposplus
    {
        /// <summary>
        /// Option 7 reads the open positions: OUTSTANDINGPOSITION joined to INSTRUMENTMASTER on SCRIPCODE, with
        /// tcFiltercondition (a " WHERE ..." clause) appended. gcErrormessage starts with "OK" on success and holds
        /// the error otherwise.
        /// </summary>
        public DataTable cashplusfonetoutstandingposition(int tnOption, string tcTransactiondatefromto, string tcTransactiondaterange, string tcSegmentindicator,
            string tcOrdertype, string tcBuysellindicator, string tcTradeaccounttype, string tcUniqueclientcode, string tcFiltercondition,
            Ldcommon.ldclasslibrary loLdcommon, string tcProgeneric, bool tlNetposition, bool tlCashposition, bool tlGroupbyclient)
        {
            DataTable ltblOutstandingposition = new DataTable();
            // Only option 7 is served; any other leaves an empty table with no columns.
            if (tnOption != 7)
            {
                loLdcommon.gcErrormessage = "Outstanding position option " + tnOption + " is not known";
                return ltblOutstandingposition;
            }
            try
            {
                // The filter text is joined to the query as given, so it must begin with a space
                // and WHERE; an empty filter returns every position of every firm. Because the
                // text is built in and no parameters are added, any placeholder inside it would
                // find nothing to bind and fail. The other arguments do not change the query.
                loLdcommon.moDataadapter = new OracleDataAdapter("SELECT * FROM OUTSTANDINGPOSITION INNER JOIN INSTRUMENTMASTER USING (SCRIPCODE)"
                    + tcFiltercondition, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ltblOutstandingposition);
                loLdcommon.gcErrormessage = "OK";
            }
            catch (Exception loException)
            {
                loLdcommon.gcErrormessage = "Error : " + loException.Message;
            }
            return ltblOutstandingposition;
        }
    }
}
