/*
 * Exercises the span-debit voucher export: each test resets the database and adds a voucher series
 * with Series, opens a session, writes a balances file with Balances and calls Export. Passing
 * runs are checked line by line against the written file; refused runs are checked by
 * gcErrormessage and a null output path.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

public class DebitVoucherTests
{
    /// <summary>
    /// Values come in triples of amount, voucher type and original voucher type, so their count
    /// must be a multiple of three. Writing the schema with the rows lets the reader get
    /// BALANCEAMOUNT back as a double.
    /// </summary>
    static string Balances(params object[] laRows)
    {
        var ltblBalances = new DataTable("BALANCES");
        ltblBalances.Columns.Add("BALANCEAMOUNT", typeof(double));
        ltblBalances.Columns.Add("VOUCHERTYPE");
        ltblBalances.Columns.Add("ORIGINALVOUCHERTYPE");
        for (int i = 0; i < laRows.Length; i += 3) ltblBalances.Rows.Add(laRows[i], laRows[i + 1], laRows[i + 2]);
        string lcFile = Path.GetTempFileName();
        ltblBalances.WriteXml(lcFile, XmlWriteMode.WriteSchema);
        return lcFile;
    }

    static bool Export(Ldcommon.ldclasslibrary loLdcommon, string tcXmlfile, DateTime tdJournaldate, DateTime tdReversaldate, out string tcOutputfile)
    {
        string lcFolder = Path.Combine(Path.GetTempPath(), "spandebit");
        // Series JV1 and tag T1 must match the row Series adds; OFFSET becomes the account of the
        // second line in each written pair.
        return new spanmargin.exchangemargin().Saveexchangespandebit(loLdcommon, 1, lcFolder, "JV1", "T1", "NSE", "N1", "N2", "N3", "N4", "S", "OFFSET",
            tdJournaldate, tdReversaldate, out tcOutputfile, tcXmlfile);
    }

    static void Series()
    {
        Db.Reset();
        Db.Insert("ACCOUNTSFIRMSERIES", "F1", "2026", "JV1", "T1", "0000125");
    }

    [Fact]
    public void ExportWritesJournalAndReversalVouchers()
    {
        Series();
        var loLdcommon = Db.Session();
        // The zero balance gives no lines, though the message still counts three records. Each
        // other balance gives four lines: a journal-date pair with ! on the OFFSET line and a
        // reversal-date pair with ! on the account line. 1500.456 is written rounded to 1500.46.
        string lcXml = Balances(1500.456, "JV", "MARGIN", 0.0, "JV", "SKIPPED", 250.0, "RV", "DEPOSIT");

        Assert.True(Export(loLdcommon, lcXml, Db.Today, Db.Today.AddDays(1), out string lcOutputfile));

        Assert.Equal("No. of records found: 3", loLdcommon.gcErrormessage);
        Assert.Equal(new[]
        {
            "JV1  0000124^14/Dec/2026^NSE^JV^S^MARGIN^1500.46^N1^N2^N3^N4^*^0^",
            "JV1  0000124^14/Dec/2026^NSE^JV^S^OFFSET^1500.46^!^N1^N2^N3^N4^*^0^",
            "JV1  0000124^15/Dec/2026^NSE^JV^S^MARGIN^1500.46^!^N1^N2^N3^N4^*^0^",
            "JV1  0000124^15/Dec/2026^NSE^JV^S^OFFSET^1500.46^N1^N2^N3^N4^*^0^",
            "JV1  0000124^14/Dec/2026^NSE^RV^S^DEPOSIT^250^N1^N2^N3^N4^*^0^",
            "JV1  0000124^14/Dec/2026^NSE^RV^S^OFFSET^250^!^N1^N2^N3^N4^*^0^",
            "JV1  0000124^15/Dec/2026^NSE^RV^S^DEPOSIT^250^!^N1^N2^N3^N4^*^0^",
            "JV1  0000124^15/Dec/2026^NSE^RV^S^OFFSET^250^N1^N2^N3^N4^*^0^",
        }, File.ReadAllLines(lcOutputfile));
    }

    [Fact]
    public void ExportRefusesAJournalDateNotBeforeTheReversal()
    {
        Series();
        var loLdcommon = Db.Session();

        // Equal dates are refused, so the journal date must be strictly earlier than the reversal
        // date.
        Assert.False(Export(loLdcommon, Balances(10.0, "JV", "MARGIN"), Db.Today, Db.Today, out string lcOutputfile));

        Assert.Equal("Journal Date should be before the Reversal Date...!", loLdcommon.gcErrormessage);
        Assert.Null(lcOutputfile);
    }

    [Fact]
    public void ExportNeedsTheBalancesFile()
    {
        Series();
        var loLdcommon = Db.Session();

        Assert.False(Export(loLdcommon, "/nonexistent/balances.xml", Db.Today, Db.Today.AddDays(1), out string lcOutputfile));

        Assert.Equal("File /nonexistent/balances.xml not found...!", loLdcommon.gcErrormessage);
        Assert.Null(lcOutputfile);
    }

    [Fact]
    public void ExportNeedsTheSeriesCodeAndTag()
    {
        Series();
        // Only the tag now differs from what Export passes.
        Db.Scalar("UPDATE ACCOUNTSFIRMSERIES SET VOUCHERSERIALTAG='T2'");
        var loLdcommon = Db.Session();

        Assert.False(Export(loLdcommon, Balances(10.0, "JV", "MARGIN"), Db.Today, Db.Today.AddDays(1), out string lcOutputfile));

        Assert.StartsWith("Error in Series Code and Tag", loLdcommon.gcErrormessage);
        Assert.Null(lcOutputfile);
    }
}
