/*
 * Exercises the SPAN margin import: Clients sets up clients, positions and empty daily-margin
 * rows, and Import reads a file of lines holding a date, a client code, a number and an amount.
 * Each test checks the returned table and what was written to DAILYMARGIN, FO_SPANMARGIN_IMPORT
 * and USERIMPORTFILESSTAT. Refused imports must leave those tables as Clients left them.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

public class ImportMarginTests
{
    static string MarginFile(params string[] laLines)
    {
        string lcFile = Path.GetTempFileName();
        File.WriteAllLines(lcFile, laLines);
        return lcFile;
    }

    /// <summary>
    /// The last argument is the name stored in USERIMPORTFILESSTAT, not the temp path that is read;
    /// tnApplyreversemargin of 1 turns on the reverse margin.
    /// </summary>
    static bool Import(Ldcommon.ldclasslibrary loLdcommon, string tcFile, out DataTable tblSpantobelevied, int tnApplyreversemargin = 0)
    {
        return new spanmargin.exchangemargin().ImportMg17spanexchangemargin(loLdcommon, "NSE", "FO", 0, "IMPORTSPANEL", Db.Today, tcFile, 1, tnApplyreversemargin,
            out tblSpantobelevied, new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), "margin.csv");
    }

    static void Clients()
    {
        Db.Reset();
        Db.Insert("CUSTODIANMASTER", "F1", "NSE", "A1");
        // Codes A1 and B1 map to CPIDs 101 and P102; the last value, 10 here, is the profile.
        Db.Insert("CLIENTMASTER", "F1", "1", "A1", "101", "1", "0", "G1", 0, 7, 10);
        Db.Insert("CLIENTMASTER", "F1", "2", "B1", "P102", "1", "0", "G1", 0, 8, 10);
        Db.Insert("INSTRUMENTMASTER", 11, "NSE", "FO");
        // Only CPID 101 has positions: records 71, 72 and 73 on instrument 11.
        Db.Insert("OUTSTANDINGPOSITION", "F1", "1", "101", 11, 0, 30, 30, 1, 4, 71);
        Db.Insert("OUTSTANDINGPOSITION", "F1", "1", "101", 11, 0, 70, 70, 1, 8, 72);
        Db.Insert("OUTSTANDINGPOSITION", "F1", "1", "101", 11, 0, 5, 5, 1, 1, 73);
        // INTERCLEARINGVARHOLD starts empty and IMPORTCOUNTER starts at 3, so any write by the
        // import shows.
        foreach (string lcCpid in new[] { "101", "P102", "103" })
        {
            Db.Scalar("INSERT INTO DAILYMARGIN (FIRMNUMBER, EXCHANGECODE, CPID, DAILYMARGINDATE) VALUES ('F1', 'NSE', $1, $2)", lcCpid, Db.Today);
        }
        Db.Scalar("INSERT INTO FO_SPANMARGIN_IMPORT (FIRMNUMBER, EXCHANGECODE, BUSINESSDATE, IMPORTCOUNTER) VALUES ('F1', 'NSE', $1, 3)", Db.Today);
    }

    [Fact]
    public void ImportBuildsMarginRowsAndWritesTheDay()
    {
        Clients();
        // ZZ matches no client and yields no row, yet the stats count all three lines as read and
        // imported.
        string lcFile = MarginFile("2026-12-14,A1,30,1250.5", "2026-12-14,B1,10,400", "2026-12-14,ZZ,5,99");

        Assert.True(Import(Db.Session(), lcFile, out DataTable tblSpantobelevied));

        var laRows = tblSpantobelevied.Rows.Cast<DataRow>().Select(r => r["CPID"] + "/" + r["RECORDNUMBER"] + "/" + Convert.ToDouble(r["CLEARINGEXPOSUREMARGIN"]));
        // CPID 101 gets one row for each of records 71 and 72, each with the whole 1250.5, but
        // none for 73; P102 has no position and gets record number 0. DAILYMARGIN holds 1250.5
        // once, and the counter moves from 3 to 4.
        Assert.Equal(new[] { "101/71/1250.5", "101/72/1250.5", "P102/0/400" }, laRows);
        Assert.Equal(1250.5m, Db.Scalar("SELECT INTERCLEARINGVARHOLD FROM DAILYMARGIN WHERE CPID='101'"));
        Assert.Equal(400m, Db.Scalar("SELECT INTERCLEARINGVARHOLD FROM DAILYMARGIN WHERE CPID='P102'"));
        Assert.Equal(4, Db.Scalar("SELECT IMPORTCOUNTER FROM FO_SPANMARGIN_IMPORT"));
        Assert.Equal("FOMARGIN margin.csv 3 3", Db.Scalar("SELECT FILETYPE || ' ' || FILENAME || ' ' || RECORDSREAD || ' ' || RECORDSIMPORTED FROM USERIMPORTFILESSTAT WHERE FIRMNUMBER='F1' AND USERID='TESTER'"));
    }

    // Client 2, in the file, and client 3, not in it, are both of profile 20: only client 3 gets the file's total.
    [Fact]
    public void ImportGivesTheReverseMarginToProfileTwentyClients()
    {
        Clients();
        Db.Insert("CLIENTMASTER", "F1", "3", "C1", "103", "1", "0", "G1", 0, 9, 20);
        Db.Scalar("UPDATE CLIENTMASTER SET PARTYPROFILETYPECODE=20 WHERE CLICODE='2'");

        Assert.True(Import(Db.Session(), MarginFile("2026-12-14,A1,30,1250.5", "2026-12-14,B1,10,400"), out DataTable tblSpantobelevied, 1));

        // 103 gets 1250.5 + 400 = 1650.5, listed after the file's rows.
        Assert.Equal(new[] { "101/1250.5", "101/1250.5", "P102/400", "103/1650.5" },
            tblSpantobelevied.Rows.Cast<DataRow>().Select(r => r["CPID"] + "/" + Convert.ToDouble(r["CLEARINGEXPOSUREMARGIN"])));
        Assert.Equal(400m, Db.Scalar("SELECT INTERCLEARINGVARHOLD FROM DAILYMARGIN WHERE CPID='P102'"));
        Assert.Equal(1650.5m, Db.Scalar("SELECT INTERCLEARINGVARHOLD FROM DAILYMARGIN WHERE CPID='103'"));
    }

    [Theory]
    [InlineData("2026-12-14,A1,1250.5", "Incorrect file format")]
    [InlineData("2026-12-13,A1,30,1250.5", "File has data for different date")]
    public void ImportRefusesABadLineAndWritesNothing(string tcLine, string tcMessage)
    {
        Clients();
        var loLdcommon = Db.Session();

        // The valid B1 line comes first, yet the bad second line stops everything: counter, stats
        // and margins stay untouched.
        Assert.False(Import(loLdcommon, MarginFile("2026-12-14,B1,10,400", tcLine), out _));

        Assert.Contains(tcMessage, loLdcommon.gcErrormessage);
        Assert.Equal(3, Db.Scalar("SELECT IMPORTCOUNTER FROM FO_SPANMARGIN_IMPORT"));
        Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM USERIMPORTFILESSTAT"));
        Assert.Equal(0L, Db.Scalar("SELECT count(INTERCLEARINGVARHOLD) FROM DAILYMARGIN"));
    }

    [Fact]
    public void ImportNeedsASettlementTradingOnTheDate()
    {
        Clients();
        // Settlement 501 is the only one Reset adds, so after this delete none trades on Db.Today.
        Db.Scalar("DELETE FROM SETTLEMENTMASTER");
        var loLdcommon = Db.Session();

        Assert.False(Import(loLdcommon, MarginFile("2026-12-14,A1,30,1250.5"), out _));

        Assert.StartsWith("Trading end is not defined in settlement master for exchange NSE", loLdcommon.gcErrormessage);
    }

    [Fact]
    public void ImportStopsOnAProcessLock()
    {
        Clients();
        // A FO_DAILYMARGIN lock for this firm, exchange, segment, year and day stops the import
        // with the counter still at 3.
        Db.Insert("PROCESSLOCK", "F1", "FO_DAILYMARGIN", "NSE", "FO", 2026, Db.Today);
        var loLdcommon = Db.Session();

        Assert.False(Import(loLdcommon, MarginFile("2026-12-14,A1,30,1250.5"), out _));

        Assert.Contains("locked", loLdcommon.gcErrormessage);
        Assert.Equal(3, Db.Scalar("SELECT IMPORTCOUNTER FROM FO_SPANMARGIN_IMPORT"));
    }

    [Fact]
    public void ImportNeedsAnExistingFile()
    {
        // Runs without Clients, so only the missing-file message is checked.
        var loLdcommon = Db.Session();

        Assert.False(Import(loLdcommon, "/nonexistent/margin.csv", out _));

        Assert.Contains("not exist in the specified path", loLdcommon.gcErrormessage);
    }
}
