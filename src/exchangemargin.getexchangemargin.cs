/*
 * Picks a per-day exchange margin value for a business date from a comma-separated message string,
 * after checking that the caller's connection is open and that a 64-bit OS is not running a 32-bit
 * process. Failures set the business layer's error message and return null rather than throwing.
 */
using System;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using Ldcommon;
using BLL;

namespace spanmargin
{
    public partial class exchangemargin : BllDisposable
    {
        #region "Private Methods" 

        string getexchangemargin(DateTime Bizdate, ldclasslibrary oBusinesslayer)
        {
            string lcExchangemargin = string.Empty;
            try
            {
                // The connection must already be open on entry; the method only closes it and
                // never opens it.
                if (oBusinesslayer.gcConn.State != ConnectionState.Open)
                {
                    oBusinesslayer.gcErrormessage = clsutil.getmessage(1);
                    return null;
                }
                else
                {
                    if (Environment.Is64BitOperatingSystem)
                        if (Environment.Is64BitProcess == false)
                        {
                            oBusinesslayer.gcErrormessage = clsutil.getmessage(205);
                            if(oBusinesslayer.gcConn.State == ConnectionState.Open)
                                oBusinesslayer.gcConn.Close();
                            
                            return null;
                        }
                }

                string strexchMargin = clsutil.getmessage(266292);

                // The connection is closed before indexing, so it is closed on the success path as
                // well.
                if (oBusinesslayer.gcConn.State == ConnectionState.Open)
                    oBusinesslayer.gcConn.Close();

                int day = Bizdate.Day;

                // Bizdate.Day runs from 1 to 31, so entry 0 is never chosen; for the 5th, the
                // sixth comma-separated entry is returned. A list with Day or fewer entries makes
                // GetValue throw, and the catch turns that into a null result.
                return strexchMargin.Split(',').GetValue(day).ToString();

            }
            catch (Exception ex)
            {
                int errorLineNumber = 0;
                // The line number is parsed from the stack trace text six characters past a
                // marker, only when the pattern matches after position 0; otherwise it stays 0.
                if (Regex.IsMatch(ex.StackTrace, clsutil.getmessage(35966)))
                    if (Regex.Match(ex.StackTrace, clsutil.getmessage(35966)).Index > 0)
                        errorLineNumber = Convert.ToInt32(ex.StackTrace.Substring(ex.StackTrace.IndexOf(clsutil.getmessage(35977), 0) + 6));
                oBusinesslayer.gcErrormessage = clsutil.getmessage(35990) + ex.Message + Environment.NewLine + clsutil.getmessage(36037) + MethodBase.GetCurrentMethod().Name + clsutil.getmessage(36056) + errorLineNumber;
                if (oBusinesslayer.gcConn.State == ConnectionState.Open)
                    oBusinesslayer.gcConn.Close();

                // The log entry joins the user id and the login IP address into one argument.
                oBusinesslayer.WriteToErrorLog(clsutil.getmessage(267380) + MethodBase.GetCurrentMethod().Name, ex.StackTrace, oBusinesslayer.gcErrormessage, oBusinesslayer.gcFirmnumber, oBusinesslayer.gcUserid + oBusinesslayer.gcLoginipaddress, lcExchangemargin);
                return null;
            }
        }

        #endregion

      
    }
}
