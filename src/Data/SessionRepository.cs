/*
 * Persists the open-tab session in the SQLite SessionTabs table. GetTabs reads the tabs back in
 * OrderIndex order, and SaveTabs replaces the stored set wholesale inside one transaction. Both
 * take a per-instance lock and use a fresh connection per call.
 */
using System.Collections.Generic;
using SolnoLix.Models;
using Microsoft.Data.Sqlite;

namespace SolnoLix.Data;

public sealed class SessionRepository
{
    private readonly AppDatabase _db;
    private readonly object _lock = new();

    public SessionRepository(AppDatabase db) { _db = db; }

    public List<SessionTabEntry> GetTabs()
    {
        var list = new List<SessionTabEntry>();
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT OrderIndex, FilePath, CurrentPage, IsActive
FROM SessionTabs
ORDER BY OrderIndex ASC;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new SessionTabEntry
                {
                    OrderIndex = r.GetInt32(0),
                    FilePath = r.GetString(1),
                    CurrentPage = r.GetInt32(2),
                    IsActive = r.GetInt32(3) != 0,
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Clears the table and reinserts every tab, all committed together. An empty list therefore
    /// just empties the stored session.
    /// </summary>
    public void SaveTabs(IReadOnlyList<SessionTabEntry> tabs)
    {
        lock (_lock)
        {
            using var conn = _db.CreateConnection();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM SessionTabs;";
                cmd.ExecuteNonQuery();
            }
            if (tabs.Count > 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO SessionTabs (OrderIndex, FilePath, CurrentPage, IsActive)
VALUES ($idx, $fp, $page, $act);";
                // One command is reused for every row, with only the parameter values changing on
                // each pass.
                var pIdx = cmd.Parameters.Add("$idx", SqliteType.Integer);
                var pFp = cmd.Parameters.Add("$fp", SqliteType.Text);
                var pPage = cmd.Parameters.Add("$page", SqliteType.Integer);
                var pAct = cmd.Parameters.Add("$act", SqliteType.Integer);
                for (var i = 0; i < tabs.Count; i++)
                {
                    // The stored OrderIndex is the tab's position in the list, so
                    // tabs[i].OrderIndex is ignored and the saved indexes always run 0, 1, 2 and
                    // so on.
                    pIdx.Value = i;
                    pFp.Value = tabs[i].FilePath;
                    pPage.Value = tabs[i].CurrentPage;
                    pAct.Value = tabs[i].IsActive ? 1 : 0;
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }
}
