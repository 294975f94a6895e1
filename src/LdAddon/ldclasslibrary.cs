/*
 * Reads settlement rows for an exchange and book type from SETTLEMENTMASTER, chosen either by
 * settlement number or by a trading date falling in a settlement's trading span. It builds the
 * query on the session's connection and stores the adapter in the session's moDataadapter,
 * replacing any earlier one. The outcome is reported through the session's gcErrormessage, and the
 * table is returned in every case.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace LdAddon
{
    public class ldclasslibrary
    {
        /// <summary>
        /// Reads SETTLEMENTMASTER for the exchange and book type: option 6 gives the settlement whose trading days
        /// TRADINGFROM..TRADINGTO hold tdTransactiondate, option 5 the settlement numbered tnSettlementnumber.
        /// gcErrormessage starts with "OK" on success and holds the error otherwise.
        /// </summary>
        public DataTable getSettlementmaster(int tnDatasessionid, int tnOption, string tcExchangecode, string tcBooktypecode, int tnSettlementnumber,
            DateTime tdTransactiondate, Ldcommon.ldclasslibrary loLdcommon)
        {
            DataTable ltblSettlementmaster = new DataTable();
            try
            {
                // The trailing AND is finished by whichever condition the option switch appends,
                // so every accepted option must add exactly one condition.
                string lcSql = "SELECT * FROM SETTLEMENTMASTER WHERE EXCHANGECODE=:EXCHANGECODE AND BOOKTYPECODE=:BOOKTYPECODE AND ";
                object loValue;
                switch (tnOption)
                {
                    case 5:
                        lcSql += "SETTLMENTNO=:SETTLMENTNO";
                        loValue = tnSettlementnumber;
                        break;
                    case 6:
                        // For example, a date in mid-month matches a settlement whose TRADINGFROM
                        // is the first and TRADINGTO the end of that month; with no such
                        // settlement the table comes back empty and the message is still "OK".
                        lcSql += ":TRADINGDATE BETWEEN TRADINGFROM AND TRADINGTO";
                        loValue = tdTransactiondate;
                        break;
                    // Any option other than 5 or 6 returns an empty table with no columns and runs
                    // no query.
                    default:
                        loLdcommon.gcErrormessage = "Settlement master option " + tnOption + " is not known";
                        return ltblSettlementmaster;
                }
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql + " ORDER BY SETTLMENTNO", loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("EXCHANGECODE", tcExchangecode));
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("BOOKTYPECODE", tcBooktypecode));
                // The command binds by position because BindByName is left false, so this third
                // parameter fills whichever placeholder the option appended, whatever its name.
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("SETTLEMENT", loValue));
                loLdcommon.moDataadapter.Fill(ltblSettlementmaster);
                loLdcommon.gcErrormessage = "OK";
            }
            catch (Exception loException)
            {
                loLdcommon.gcErrormessage = "Error : " + loException.Message;
            }
            return ltblSettlementmaster;
        }
    }
}
