// Does a front end's part: opens the connection named by SPANMARGIN_CONNECTION, fills the session from
// SPANMARGIN_FIRMNUMBER, SPANMARGIN_USERID and SPANMARGIN_FINANCIALYEAR, runs the job named by the first argument
// with the others as its inputs, and prints what it returns.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Oracle.ManagedDataAccess.Client;

static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

var loLdcommon = new Ldcommon.ldclasslibrary
{
    gcConn = new OracleConnection(Setting("SPANMARGIN_CONNECTION", "Host=127.0.0.1;Port=55432;Username=postgres;Database=spanmargin")),
    gcFirmnumber = Setting("SPANMARGIN_FIRMNUMBER", "F1"),
    gcUserid = Setting("SPANMARGIN_USERID", "EXAMPLE"),
    gcFinancialyear = Setting("SPANMARGIN_FINANCIALYEAR", "2026"),
};
loLdcommon.gcConn.Open();
DateTime Date(int i) => DateTime.Parse(args[i], CultureInfo.InvariantCulture);
string Arg(int i) => i < args.Length ? args[i] : "";
using var loExchangemargin = new spanmargin.exchangemargin();
bool llDone;
DataTable[] laTables = [];
string lcOutputfile = null;
switch (Arg(0))
{
    case "import": // exchange booktype vallan operation date file [applyreversemargin]
        llDone = loExchangemargin.ImportMg17spanexchangemargin(loLdcommon, args[1], args[2], int.Parse(args[3]), args[4], Date(5), args[6], 1,
            Arg(7) == "" ? 0 : int.Parse(args[7]), out DataTable ltblLevied, new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), Path.GetFileName(args[6]));
        laTables = [ltblLevied];
        break;
    case "calc": // exchange booktype vallan operation date clientspanxml clientscripspanxml extramargin applyreverse scripvarmargin benmargincredit onlystorespan
        llDone = loExchangemargin.SaveCalcspanexchangemargin(loLdcommon, args[1], args[2], int.Parse(args[3]), args[4], Date(5), args[6], args[7], 1,
            double.Parse(args[8], CultureInfo.InvariantCulture), int.Parse(args[9]), int.Parse(args[10]), int.Parse(args[11]), out DataTable ltblCollateralused,
            out DataTable ltblSpantobelevied, new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), 0, int.Parse(args[12]));
        laTables = [ltblSpantobelevied, ltblCollateralused];
        break;
    case "debit": // folder seriescode seriestag exchange specialjv offsetaccount journaldate reversaldate balancesxml [narration1..4]
        llDone = loExchangemargin.Saveexchangespandebit(loLdcommon, 1, args[1], args[2], args[3], args[4], Arg(10), Arg(11), Arg(12), Arg(13), args[5], args[6],
            Date(7), Date(8), out lcOutputfile, args[9]);
        break;
    default:
        Console.Error.WriteLine("usage: example import|calc|debit <inputs of that job>");
        return 2;
}
Console.WriteLine("returned: " + llDone);
Console.WriteLine("message: " + loLdcommon.gcErrormessage);
foreach (DataTable ltblResult in laTables)
{
    if (ltblResult == null) continue;
    Console.WriteLine(string.Join(" ", ltblResult.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    foreach (DataRow loRow in ltblResult.Rows)
        Console.WriteLine(string.Join(" ", Array.ConvertAll(loRow.ItemArray, Convert.ToString)));
}
if (lcOutputfile != null)
{
    Console.WriteLine("file: " + lcOutputfile);
    foreach (string lcLine in File.ReadAllLines(lcOutputfile)) Console.WriteLine(lcLine);
}
return llDone ? 0 : 1;
