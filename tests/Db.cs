// The tests' access to the one shared database behind the stand-in: each test empties it and puts in its own rows.
using System;
using System.Linq;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Db
{
    static readonly string Connection = Environment.GetEnvironmentVariable("SPANMARGIN_CONNECTION")
        ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=spanmargin";

    public static readonly DateTime Today = new DateTime(2026, 12, 14);

    /// <summary>A caller's session on a new open connection, as a front end hands it over.</summary>
    public static Ldcommon.ldclasslibrary Session()
    {
        var loLdcommon = new Ldcommon.ldclasslibrary { gcConn = new OracleConnection(Connection), gcFirmnumber = "F1", gcUserid = "TESTER", gcFinancialyear = "2026" };
        loLdcommon.gcConn.Open();
        return loLdcommon;
    }

    /// <summary>Empties every table and adds the settlement 501 that trades through December 2026.</summary>
    public static void Reset()
    {
        string lcTables = Scalar("SELECT string_agg(schemaname || '.' || tablename, ',') FROM pg_tables WHERE schemaname IN ('public','spanmargin')").ToString();
        Scalar("TRUNCATE " + lcTables);
        Insert("SETTLEMENTMASTER", "NSE", "FO", 501, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), new DateTime(2026, 12, 16), new DateTime(2026, 12, 17), 2026);
    }

    /// <summary>Adds one row of the table, its values in column order (null for the columns left empty).</summary>
    public static void Insert(string tcTable, params object[] laValues)
    {
        Scalar("INSERT INTO " + tcTable + " VALUES (" + string.Join(",", laValues.Select((_, i) => "$" + (i + 1))) + ")", laValues);
    }

    public static object Scalar(string tcSql, params object[] laValues)
    {
        using var loConnection = new NpgsqlConnection(Connection);
        loConnection.Open();
        using var loCommand = new NpgsqlCommand(tcSql, loConnection);
        foreach (object loValue in laValues) loCommand.Parameters.Add(new NpgsqlParameter { Value = loValue ?? DBNull.Value });
        return loCommand.ExecuteScalar();
    }
}
