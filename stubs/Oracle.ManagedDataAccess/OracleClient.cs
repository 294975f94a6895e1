// Stand-in for Oracle's ODP.NET client (namespace Oracle.ManagedDataAccess.Client). No Oracle server can be
// had here, so every call is handed on to Npgsql against PostgreSQL; only the members that spanmargin calls
// are present. The connection string is an Npgsql one. Placeholders are written ":name": with BindByName
// false they bind by position in the order they appear, and with ArrayBindCount N every parameter value is
// an array and the statement runs once per element.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Char, Date, Double, Int32 }

    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Npgsql;

        public OracleConnection(string connectionString) { Npgsql = new NpgsqlConnection(connectionString); }

        public ConnectionState State => Npgsql.State;

        public void Open() => Npgsql.Open();

        public void Close() => Npgsql.Close();

        public void Dispose() => Npgsql.Dispose();

        public OracleTransaction BeginTransaction() => new OracleTransaction(this, Npgsql.BeginTransaction());

        public OracleCommand CreateCommand() => new OracleCommand { Connection = this };
    }

    public sealed class OracleTransaction : IDisposable
    {
        readonly NpgsqlTransaction transaction;

        internal OracleTransaction(OracleConnection connection, NpgsqlTransaction transaction)
        {
            Connection = connection;
            this.transaction = transaction;
        }

        /// <summary>The connection while the transaction is open; null once it is committed or rolled back.</summary>
        public OracleConnection Connection { get; private set; }

        public void Commit() { transaction.Commit(); Connection = null; }

        public void Rollback() { transaction.Rollback(); Connection = null; }

        public void Dispose() => transaction.Dispose();
    }

    public sealed class OracleParameter : IDisposable
    {
        public OracleParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }

        public OracleParameter(string parameterName, OracleDbType type) { ParameterName = parameterName; }

        public OracleParameter(string parameterName, OracleDbType type, int size, ParameterDirection direction) { ParameterName = parameterName; }

        public string ParameterName { get; }

        public object Value { get; set; }

        public void Dispose() { }
    }

    public sealed class OracleParameterCollection : List<OracleParameter>
    {
        public new OracleParameter Add(OracleParameter parameter) { base.Add(parameter); return parameter; }

        public OracleParameter Add(string parameterName, object value) => Add(new OracleParameter(parameterName, value));
    }

    public sealed class OracleCommand : IDisposable
    {
        internal OracleConnection Connection;

        public string CommandText { get; set; } = string.Empty;

        public CommandType CommandType { get; set; } = CommandType.Text;

        public OracleTransaction Transaction { get; set; }

        public bool BindByName { get; set; }

        public int ArrayBindCount { get; set; }

        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public int ExecuteNonQuery()
        {
            int lnRows = 0;
            for (int lnElement = 0; lnElement < Math.Max(ArrayBindCount, 1); lnElement++)
            {
                using NpgsqlCommand loCommand = Translate(ArrayBindCount > 0 ? lnElement : -1);
                lnRows += loCommand.ExecuteNonQuery();
            }
            return lnRows;
        }

        internal NpgsqlDataReader ExecuteReader() => Translate(-1).ExecuteReader();

        public void Dispose() { }

        // Rewrites each ":name" outside quoted text as "$n" and binds the matching parameter to it,
        // taking element tnElement of an array value when the command is array bound.
        NpgsqlCommand Translate(int tnElement)
        {
            var loCommand = new NpgsqlCommand { Connection = Connection.Npgsql };
            var loSql = new StringBuilder();
            bool llQuoted = false;
            for (int i = 0; i < CommandText.Length; i++)
            {
                char c = CommandText[i];
                if (c == '\'') llQuoted = !llQuoted;
                int lnEnd = i + 1;
                while (!llQuoted && c == ':' && lnEnd < CommandText.Length && (char.IsLetterOrDigit(CommandText[lnEnd]) || CommandText[lnEnd] == '_')) lnEnd++;
                if (lnEnd == i + 1)
                {
                    loSql.Append(c);
                    continue;
                }
                string lcName = CommandText.Substring(i + 1, lnEnd - i - 1);
                OracleParameter loParameter = BindByName
                    ? Parameters.Find(p => string.Equals(p.ParameterName, lcName, StringComparison.OrdinalIgnoreCase))
                    : loCommand.Parameters.Count < Parameters.Count ? Parameters[loCommand.Parameters.Count] : null;
                if (loParameter == null) throw new InvalidOperationException("ORA-01008: not all variables bound: " + lcName);
                object loValue = tnElement >= 0 && loParameter.Value is Array laValues ? laValues.GetValue(tnElement) : loParameter.Value;
                loCommand.Parameters.Add(new NpgsqlParameter { Value = loValue ?? DBNull.Value });
                loSql.Append('$').Append(loCommand.Parameters.Count);
                i = lnEnd - 1;
            }
            loCommand.CommandText = loSql.ToString();
            return loCommand;
        }
    }

    public sealed class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
        {
            SelectCommand = new OracleCommand { CommandText = selectCommandText, Connection = selectConnection };
        }

        public OracleCommand SelectCommand { get; }

        /// <summary>Adds the rows of the select to the table, adding any column it lacks; names come back upper case, as Oracle gives them.</summary>
        public int Fill(DataTable dataTable)
        {
            using NpgsqlDataReader loReader = SelectCommand.ExecuteReader();
            var laColumns = new string[loReader.FieldCount];
            for (int i = 0; i < laColumns.Length; i++)
            {
                laColumns[i] = loReader.GetName(i).ToUpperInvariant();
                if (!dataTable.Columns.Contains(laColumns[i])) dataTable.Columns.Add(laColumns[i], loReader.GetFieldType(i));
            }
            int lnRows = 0;
            for (; loReader.Read(); lnRows++)
            {
                DataRow loRow = dataTable.NewRow();
                for (int i = 0; i < laColumns.Length; i++) loRow[laColumns[i]] = loReader.GetValue(i);
                dataTable.Rows.Add(loRow);
            }
            return lnRows;
        }

        public void Dispose() { }
    }
}
