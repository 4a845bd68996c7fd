using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;
using SolnoLix.Models;

namespace SolnoLix.Data;

/// <summary>
/// Stores each AppSettings property as one Settings row keyed by its name. Values are written and
/// read in the invariant culture, so a decimal comma in the user's locale never reaches the table.
/// Calls are serialized per instance by the lock, and each one uses its own connection.
/// </summary>
public sealed class SettingsRepository
{
    private readonly AppDatabase _db;
    private readonly object _lock = new();

    public SettingsRepository(AppDatabase db) { _db = db; }

    /// <summary>
    /// An unknown key, or a value that does not parse for its property's type, leaves the default.
    /// </summary>
    public AppSettings Load()
    {
        var settings = new AppSettings();
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key, Value FROM Settings;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var prop = typeof(AppSettings).GetProperty(r.GetString(0), BindingFlags.Public | BindingFlags.Instance);
                if (prop == null || !prop.CanWrite) continue;
                if (TryConvert(r.GetString(1), prop.PropertyType, out var value))
                    prop.SetValue(settings, value);
            }
        }
        return settings;
    }

    public void Set(string key, object? value)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            Upsert(conn, null, key, value);
        }
    }

    public void SaveAll(AppSettings settings)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var tx = conn.BeginTransaction();
            foreach (var prop in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                Upsert(conn, tx, prop.Name, prop.GetValue(settings));
            tx.Commit();
        }
    }

    /// <summary>
    /// A null value (an unset WindowX) removes the row, so Load leaves the property null.
    /// </summary>
    private static void Upsert(SqliteConnection conn, SqliteTransaction? tx, string key, object? value)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = value == null
            ? "DELETE FROM Settings WHERE Key = $key;"
            : "INSERT INTO Settings (Key, Value) VALUES ($key, $value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
        cmd.Parameters.AddWithValue("$key", key);
        if (value != null)
            cmd.Parameters.AddWithValue("$value", Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        cmd.ExecuteNonQuery();
    }

    private static bool TryConvert(string text, Type type, out object? value)
    {
        value = null;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string)) { value = text; return true; }
        if (target.IsEnum)
        {
            if (!Enum.TryParse(target, text, true, out var e)) return false;
            value = e;
            return true;
        }
        if (target == typeof(bool))
        {
            if (!bool.TryParse(text, out var b)) return false;
            value = b;
            return true;
        }
        if (target == typeof(int))
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return false;
            value = i;
            return true;
        }
        if (target == typeof(double))
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
            value = d;
            return true;
        }
        return false;
    }
}
