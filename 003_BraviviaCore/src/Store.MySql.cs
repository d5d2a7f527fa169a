using System.Data;
using System.Globalization;
using MySqlConnector;

namespace Bravivia.Core;

public sealed partial class Store
{
    /// <summary>Runs after a dropped MySQL connection has been opened again.</summary>
    internal Action? NativeReconnectBinding { get; set; }
    long? _mySqlDeletionContext;

    /// <summary>
    /// Reopens a MySQL connection the server or network dropped. Inside a transaction nothing is
    /// reopened: the failure must surface and roll the work back.
    /// </summary>
    void ReconnectNativeDatabase()
    {
        if (!IsMySql || _tx is not null || _db.State == ConnectionState.Open) return;
        _db.Close();
        _db.Open();
        _mySqlDeletionContext = null;
        PrepareMySqlSession();
        NativeReconnectBinding?.Invoke();
    }

    /// <summary>
    /// Session settings every MySQL connection needs: || concatenates as in SQLite, and
    /// comparisons and dates follow UTC text.
    /// </summary>
    void PrepareMySqlSession()
    {
        using var command = _db.CreateCommand();
        command.CommandText = "SET SESSION sql_mode=CONCAT(@@sql_mode,',PIPES_AS_CONCAT'),time_zone='+00:00'";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The delete triggers read @bravivia_deleting_invoice, the MySQL counterpart of the SQLite
    /// function bravivia_deleting_invoice(); it is sent only when the value changed.
    /// </summary>
    void SetMySqlDeletionContext()
    {
        if (_mySqlDeletionContext == _deletingInvoiceId) return;
        using var command = _db.CreateCommand();
        command.Transaction = _tx;
        command.CommandText = "SET @bravivia_deleting_invoice=@deleting";
        var deleting = command.CreateParameter(); deleting.ParameterName = "@deleting"; deleting.Value = _deletingInvoiceId; command.Parameters.Add(deleting);
        command.ExecuteNonQuery();
        _mySqlDeletionContext = _deletingInvoiceId;
    }

    /// <summary>
    /// Gives a MySQL value the type SQLite returns for the same column: integers as long, real
    /// numbers as double, and the decimal text columns as text.
    /// </summary>
    static object? MySqlValue(object? value, Type? type)
    {
        if (value is null or DBNull) return value;
        if (type == typeof(string)) return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        if (type == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        if (type == typeof(long)) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        return value switch
        {
            bool flag => flag ? 1L : 0L,
            sbyte or byte or short or ushort or int or uint or long or ulong => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            decimal number => number == decimal.Truncate(number) && Math.Abs(number) <= long.MaxValue ? (long)number : (double)number,
            float or double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            _ => value
        };
    }

    static Type MySqlFieldType(Type type, string name, int? scale, string? baseColumn)
    {
        if (DecimalTextColumns.Contains(baseColumn ?? name)) return typeof(string);
        if (type == typeof(decimal)) return scale is null or 0 ? typeof(long) : typeof(double);
        if (type == typeof(float) || type == typeof(double)) return typeof(double);
        if (type == typeof(bool) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort) || type == typeof(int) || type == typeof(uint) || type == typeof(ulong)) return typeof(long);
        return type;
    }

    /// <summary>
    /// The MySQL form of PRAGMA foreign_key_check: one row (table, rowid, parent, fkid) for each
    /// child row whose key names no parent row.
    /// </summary>
    DataTable MySqlForeignKeyErrors()
    {
        var result = new DataTable();
        result.Columns.Add("table", typeof(string)); result.Columns.Add("rowid", typeof(long)); result.Columns.Add("parent", typeof(string)); result.Columns.Add("fkid", typeof(long));
        var keys = Table("SELECT table_name,constraint_name,column_name,referenced_table_name,referenced_column_name FROM information_schema.key_column_usage WHERE table_schema=DATABASE() AND referenced_table_name IS NOT NULL ORDER BY table_name,constraint_name,ordinal_position")
            .Rows.Cast<DataRow>().GroupBy(r => ((string)r[0], (string)r[1]));
        long fkid = 0;
        foreach (var key in keys)
        {
            var columns = key.Select(r => ((string)r[2], (string)r[4])).ToArray();
            var parent = (string)key.First()[3];
            var sql = "SELECT COUNT(*) FROM `" + key.Key.Item1 + "` c WHERE " + string.Join(" AND ", columns.Select(c => "c.`" + c.Item1 + "` IS NOT NULL"))
                + " AND NOT EXISTS(SELECT 1 FROM `" + parent + "` p WHERE " + string.Join(" AND ", columns.Select(c => "p.`" + c.Item2 + "`=c.`" + c.Item1 + "`")) + ")";
            for (var missing = ScalarLong(sql); missing > 0; missing--) result.Rows.Add(key.Key.Item1, DBNull.Value, parent, fkid);
            fkid++;
        }
        return result;
    }
}
