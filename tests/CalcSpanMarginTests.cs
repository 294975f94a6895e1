/*
 * Runs the SPAN margin calculation end to end against a test database and checks the rows it
 * leaves behind. Each test rebuilds the same small firm with Clients, calls the calculation
 * through the Calc helpers with client and scrip SPAN files written by Xml, and reads results back
 * as sorted text lines through Rows. Expected figures are worked from the seeded positions and
 * file margins, so changing the seed data means reworking the expected strings.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

public class CalcSpanMarginTests
{
    /// <summary>
    /// Builds a SPAN file on disk: tcColumns names the columns, and laValues is read row by row in
    /// chunks of that many values.
    /// </summary>
    static string Xml(string tcColumns, params object[] laValues)
    {
        var ltblFile = new DataTable("SPAN");
        string[] laColumns = tcColumns.Split(',');
        // Columns whose names start with MARGIN are typed double so the calculation reads numbers;
        // all others are strings.
        foreach (string lcColumn in laColumns) ltblFile.Columns.Add(lcColumn, lcColumn.StartsWith("MARGIN") ? typeof(double) : typeof(string));
        for (int i = 0; i < laValues.Length; i += laColumns.Length) ltblFile.Rows.Add(laValues.Skip(i).Take(laColumns.Length).ToArray());
        string lcFile = Path.GetTempFileName();
        // The schema is written with the data so that reading it back restores the column types.
        ltblFile.WriteXml(lcFile, XmlWriteMode.WriteSchema);
        return lcFile;
    }

    /// <summary>
    /// Client 1 carries a margin of 1000 with a variable part of -200; client K2 carries 250000
    /// with none.
    /// </summary>
    static readonly string ClientSpan = Xml("CLICODE,MARGIN_VALUE,MARGIN_VAR", "1", 1000.0, -200.0, "K2", 250000.0, 0.0);
    /// <summary>
    /// Both scrip rows belong to client 1 and together add up to its 1000.
    /// </summary>
    static readonly string ScripSpan = Xml("CLICODE,SCRIP_CD,MARGIN_VALUE,MARGIN_VAR,EXPDATE", "1", "NIFTY", 600.0, 100.0, "26-DEC-2026", "1", "BANKNIFTY", 400.0, 100.0, "26-DEC-2026");

    /// <summary>
    /// Null file arguments fall back to the shared files, while an empty string is passed through
    /// unchanged, which is how the missing file tests reach the calculation. The fixed arguments
    /// are exchange NSE, book type FO, vallan 0, today's date and an extra margin of 10.
    /// </summary>
    static bool Calc(Ldcommon.ldclasslibrary loLdcommon, out DataTable tblCollateralused, out DataTable tblSpantobelevied, string tcOperation = "SPAN/NORMAL",
        string tcClientspan = null, string tcScripspan = null, int tnApplyreversemargin = 0, int tnScripvarmargin = 0, int tnBenmargincredit = 0, int tnOnlystorespan = 0)
    {
        return new spanmargin.exchangemargin().SaveCalcspanexchangemargin(loLdcommon, "NSE", "FO", 0, tcOperation, Db.Today, tcClientspan ?? ClientSpan,
            tcScripspan ?? ScripSpan, 1, 10, tnApplyreversemargin, tnScripvarmargin, tnBenmargincredit, out tblCollateralused, out tblSpantobelevied,
            new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), 0, tnOnlystorespan);
    }

    static bool Calc(int tnOnlystorespan = 0, string tcScripspan = null)
    {
        // A fresh session each call, with both result tables discarded.
        return Calc(Db.Session(), out _, out _, tnOnlystorespan: tnOnlystorespan, tcScripspan: tcScripspan);
    }

    // Client 1 has two open positions of 30 and 70; client K2 has none; client 3 delivers its loss margin.
    static void Clients()
    {
        // Clears the database first, so each test starts from the same rows.
        Db.Reset();
        Db.Insert("SPANMARGIN.COLLMARGINRATE", "F1", 50, 25, 0, 0);
        Db.Insert("CUSTODIANMASTER", "F1", "NSE", "C1");
        Db.Insert("CUSTODIANMASTER", "F1", "NSE", "C2");
        Db.Insert("CLIENTMASTER", "F1", "1", "A1", "101", "1", "0", "G1", 4, 7, 10);
        Db.Insert("CLIENTMASTER", "F1", "K2", "B1", "102", "1", "0", "G2", 0, 8, 10);
        Db.Insert("CLIENTMASTER", "F1", "3", "C1", "103", "1", "1", "G3", 0, 9, 20);
        Db.Insert("INSTRUMENTMASTER", 11, "NSE", "FO");
        // The two positions of 30 and 70 for client 1 are what its margin is shared out by.
        Db.Insert("OUTSTANDINGPOSITION", "F1", "1", "101", 11, 0, 30, 30, 3, 4, 71);
        Db.Insert("OUTSTANDINGPOSITION", "F1", "1", "101", 11, 0, 70, 70, 3, 4, 72);
    }

    static string[] Rows(string tcSql)
    {
        // The query must yield one text column; its rows are joined in sorted order so assertions
        // do not depend on row order.
        string lcRows = Convert.ToString(Db.Scalar("SELECT string_agg(r, ' | ' ORDER BY r) FROM (" + tcSql + ") x(r)"));
        // With no rows the aggregate is null and converts to an empty string, which gives an empty
        // array rather than one empty line.
        return lcRows == "" ? new string[0] : lcRows.Split(" | ");
    }

    /// <summary>
    /// Each posting becomes type, client, month-day of posting, vallan, value, x and multiplier,
    /// group and asset category.
    /// </summary>
    const string Postings = "SELECT POSTINGTYPE || ' ' || CLICODE || ' ' || to_char(POSTINGDATE, 'MM-DD') || ' ' || VALLAN || ' ' || MARGINVALUE::float8 || ' x' || MULTIPLIER || ' ' || CLIENTGROUP || ' ' || ASSETCATEGORY FROM SPANMARGIN.COLLATERALPOSTING";

    [Fact]
    public void CalcSpreadsTheMarginAndPostsTheRemainder()
    {
        Clients();

        Assert.True(Calc(Db.Session(), out _, out DataTable tblSpantobelevied));

        // The expected figures show client 1's 1000 shared 30:70 as 300 and 700, raised by the 10
        // per cent extra margin to 330 and 770, with the -200 shared as 60 and 140; K2's 250000
        // becomes 275000.
        Assert.Equal(new[] { "1 330 60 3 300", "1 770 140 3 700", "K2 275000 0 0 275000" },
            Rows("SELECT CLICODE || ' ' || MARGIN_VALUE::float8 || ' ' || MARGIN_VAR::float8 || ' ' || ASSETCATEGORY || ' ' || MARGIN_ORIGINAL::float8 FROM SPANMARGIN.CLIENTSPANMARGIN"));
        Assert.Equal(3, tblSpantobelevied.Rows.Count);
        Assert.Equal(new[] { "1 BANKNIFTY 400 26-DEC-2026", "1 NIFTY 600 26-DEC-2026" },
            Rows("SELECT CLICODE || ' ' || SCRIP_CD || ' ' || MARGIN_VALUE::float8 || ' ' || EXPDATE FROM SPANMARGIN.CLIENTSCRIPSPANMARGIN"));
        // Each client gets a type 40 posting with vallan 0 and a type 41 posting with vallan 501.
        // Client 1's values add margin and variable part, 330 + 60 = 390 and 770 + 140 = 910,
        // while K2's 275000 is posted as 2750 with multiplier 100.
        Assert.Equal(new[]
        {
            "40 1 12-14 0 390 x1 G1 3", "40 1 12-14 0 910 x1 G1 3", "40 K2 12-14 0 2750 x100 G2 0",
            "41 1 12-16 501 390 x1 G1 3", "41 1 12-16 501 910 x1 G1 3", "41 K2 12-16 501 2750 x100 G2 0",
        }, Rows(Postings));
    }

    [Theory]
    [InlineData(0, "1 500", "40 1 12-14 0 240 x1 G1 3")]
    [InlineData(1, "1 600", "40 1 12-14 0 210 x1 G1 3")]
    public void CalcCreditsTheBenefitMargin(int tnScripvarmargin, string tcClientonebenefit, string tcClientoneposting)
    {
        Clients();
        // Client 1 has collateral valued today, ten days ago and two months ago, so the theory
        // shows which of these count under each scrip margin setting.
        foreach (var (lcClient, lnValue, ldValued) in new[] { ("1", 500, Db.Today), ("1", 100, Db.Today.AddDays(-10)), ("1", 900, Db.Today.AddMonths(-2)),
            ("K2", 300000, Db.Today), ("3", 100, Db.Today) })
        {
            Db.Insert("SPANMARGIN.CLIENTCOLLATERAL", "F1", "NSE", lcClient, ldValued, lnValue, lnValue, "CASH", "INR", "M1", "ALL", "B", "N", "C1");
        }
        // A second K2 row differing in the "Y" flag; K2's expected benefit still stays at 275000.
        Db.Insert("SPANMARGIN.CLIENTCOLLATERAL", "F1", "NSE", "K2", Db.Today, 700, 700, "CASH", "INR", "M1", "ALL", "B", "Y", "C1");
        var loLdcommon = Db.Session();

        Assert.True(Calc(loLdcommon, out DataTable tblCollateralused, out _, tnBenmargincredit: 1, tnScripvarmargin: tnScripvarmargin), loLdcommon.gcErrormessage);

        // With the setting off only today's 500 counts; with it on the 100 from ten days back is
        // added, giving 600, and the 900 from two months back counts in neither case.
        Assert.Equal(new[] { tcClientonebenefit, "K2 275000" }, Rows("SELECT CLICODE || ' ' || BENEFITMARGIN::float8 FROM SPANMARGIN.BENEFITMARGIN"));
        // Client 3 appears in the collateral table with an empty available benefit, though it has
        // collateral valued today.
        Assert.Equal(new[] { "1 " + tcClientonebenefit.Split(' ')[1], "3 ", "K2 275000" },
            tblCollateralused.Rows.Cast<DataRow>().Select(r => r["CLICODE"] + " " + r["AVAILBENMARGINS"]).OrderBy(r => r));
        // Client 1's first posting drops from 390 by its 30 per cent share of the benefit: 390 -
        // 150 = 240, and 390 - 180 = 210.
        Assert.Contains(tcClientoneposting, Rows(Postings));
        // K2's benefit equals its whole margin, so nothing is posted for it.
        Assert.DoesNotContain(Rows(Postings), r => r.Split(' ')[1] == "K2");
    }

    [Fact]
    public void CalcStoreOnlyKeepsThePostingsAndASecondRunReplaces()
    {
        Clients();
        Assert.True(Calc());
        // Running twice leaves the same 6 postings and 3 span rows, so a second run replaces the
        // first rather than adding to it.
        Assert.True(Calc());
        string[] laPostings = Rows(Postings);
        Assert.Equal(6, laPostings.Length);
        Assert.Equal(3L, Db.Scalar("SELECT count(*) FROM SPANMARGIN.CLIENTSPANMARGIN"));

        // With store only set, a different scrip file is used to show which tables change.
        Assert.True(Calc(tnOnlystorespan: 1, tcScripspan: Xml("CLICODE,SCRIP_CD,MARGIN_VALUE,MARGIN_VAR,EXPDATE", "K2", "INFY", 50.0, 5.0, "26-DEC-2026")));

        // Postings and client span rows are left exactly as the earlier run wrote them.
        Assert.Equal(laPostings, Rows(Postings));
        Assert.Equal(3L, Db.Scalar("SELECT count(*) FROM SPANMARGIN.CLIENTSPANMARGIN"));
        // The scrip table alone is replaced, now holding only the new file's row.
        Assert.Equal(new[] { "K2 INFY" }, Rows("SELECT CLICODE || ' ' || SCRIP_CD FROM SPANMARGIN.CLIENTSCRIPSPANMARGIN"));
    }

    // Client 3 gets the reverse margin unless the SPAN file already gives it a margin of its own.
    [Theory]
    [InlineData("SPAN/NORMAL", false, new[] { "40 3 12-14 0 2508 x100 G3 0", "41 3 12-16 501 2508 x100 G3 0" })]
    [InlineData("TRADING", false, new[] { "40 3 12-16 501 2508 x100 G3 0", "41 3 12-14 0 2508 x100 G3 0" })]
    [InlineData("SPAN/NORMAL", true, new[] { "40 3 12-14 0 110 x1 G3 0", "41 3 12-16 501 110 x1 G3 0" })]
    [InlineData("EXPOSURE", false, new string[0])]
    public void CalcAddsReverseMarginRows(string tcOperation, bool tlClientthreeinfile, string[] laClientthreepostings)
    {
        Clients();
        // When the file gives client 3 its own margin of 100, it is posted as 110, the 10 per cent
        // extra applied, with multiplier 1.
        string lcClientspan = tlClientthreeinfile ? Xml("CLICODE,MARGIN_VALUE,MARGIN_VAR", "1", 1000.0, -200.0, "K2", 250000.0, 0.0, "3", 100.0, 0.0) : null;

        Assert.True(Calc(Db.Session(), out _, out _, tcOperation, lcClientspan, tnApplyreversemargin: 1));

        // Under TRADING the dates of types 40 and 41 are swapped against SPAN/NORMAL, and EXPOSURE
        // posts nothing for client 3.
        Assert.Equal(laClientthreepostings, Rows(Postings).Where(r => r.Split(' ')[1] == "3"));
    }

    [Theory]
    [InlineData("", null, "Clientspanxmlfile is empty")]
    [InlineData(null, "", "tcClientscripspanxmlfile is empty")]
    [InlineData("/nonexistent/span.xml", null, "doesn't exists")]
    public void CalcNeedsBothFiles(string tcClientspan, string tcScripspan, string tcMessage)
    {
        Clients();
        var loLdcommon = Db.Session();

        // Every case fails before any result is written, with the reason in gcErrormessage.
        Assert.False(Calc(loLdcommon, out _, out _, tcClientspan: tcClientspan, tcScripspan: tcScripspan));

        Assert.Contains(tcMessage, loLdcommon.gcErrormessage);
    }

    [Fact]
    public void CalcRollsBackOnADatabaseError()
    {
        Clients();
        var loLdcommon = Db.Session();

        // The client code is longer than the table's 10 characters, so the scrip insert fails.
        Assert.False(Calc(loLdcommon, out _, out _, tcScripspan: Xml("CLICODE,SCRIP_CD,MARGIN_VALUE,MARGIN_VAR,EXPDATE", "12345678901", "NIFTY", 600.0, 100.0, "26-DEC-2026")));

        // Database failures are reported with the "ER - " prefix.
        Assert.StartsWith("ER - ", loLdcommon.gcErrormessage);
        // No client span rows remain after the failure, so the work done before the failing insert
        // is not kept.
        Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM SPANMARGIN.CLIENTSPANMARGIN"));
    }

    [Fact]
    public void CalcNeedsASettlementAndNoLock()
    {
        Clients();
        // Moving each settlement's start a month later leaves no settlement whose trading days
        // hold today.
        Db.Scalar("UPDATE SETTLEMENTMASTER SET TRADINGFROM = TRADINGFROM + interval '1 month'");
        var loLdcommon = Db.Session();
        Assert.False(Calc(loLdcommon, out _, out _));
        Assert.StartsWith("No Settlements to Process For this Exchange NSE", loLdcommon.gcErrormessage);

        // Reseeding restores the settlement so that only the lock stops the second run.
        Clients();
        // A lock on settlement 501 for today under this process name is enough to stop the
        // calculation.
        Db.Insert("PROCESSLOCK", "F1", "Initialize SPAN Margin On Clientcode", "NSE", "FO", 501, Db.Today);
        loLdcommon = Db.Session();
        Assert.False(Calc(loLdcommon, out _, out _));
        Assert.Contains("locked", loLdcommon.gcErrormessage);
        // The lock is found before any scrip row is stored.
        Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM SPANMARGIN.CLIENTSCRIPSPANMARGIN"));
    }
}
