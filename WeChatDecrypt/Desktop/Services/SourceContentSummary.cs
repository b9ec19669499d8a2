/*
 * Builds a summary of a SQLite message cache file. The summary lists the distinct one-to-one chat
 * usernames in its messages table and collects the positive server ids of those chats' messages.
 * Compute normalizes the path and serves repeated requests from a per-path cache under one lock.
 * ComputeSummary opens the file read-only and runs a username query, then one id query per kept
 * username, all inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Desktop.Services;

public sealed record SourceContentSummary(IReadOnlyList<string> Peers, IReadOnlyCollection<long> SingleChatServerIds);

// 同一个库文件怎么算都一样，但算一次是一趟全扫描，于是按路径缓存在这里。
public sealed partial class SourceContentSummaryProvider
{
    /// <summary>
    /// Keys compare case-insensitively, so full paths that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, SourceContentSummary> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public SourceContentSummary Compute(string cachePath)
    {
        // The lock covers the whole scan, so callers for any path wait their turn. A second caller
        // for the same path then gets the cached result instead of rescanning.
        lock (_gate)
        {
            // Relative paths and a trailing separator normalize to the same key, so "cache.db" run
            // from C:\data and "C:\data\cache.db" share one entry.
            string key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cachePath));
            if (_cache.TryGetValue(key, out SourceContentSummary? cached))
            {
                return cached;
            }

            // A missing file throws with the full path and stores nothing, so a later call checks
            // again.
            if (!File.Exists(key))
            {
                throw new FileNotFoundException(null, key);
            }

            SourceContentSummary summary = ComputeSummary(key);
            _cache[key] = summary;
            return summary;
        }
    }

    private static SourceContentSummary ComputeSummary(string cachePath)
    {
        // With pooling off, the file is actually closed when the connection is disposed.
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = cachePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };

        using SqliteConnection connection = new(builder.ToString());
        connection.Open();
        using SqliteTransaction snapshot = connection.BeginTransaction();

        // Ordinal SortedSet drops duplicates and makes Peers come out in ordinal order.
        SortedSet<string> peers = new(StringComparer.Ordinal);
        using (SqliteCommand peerCommand = connection.CreateCommand())
        {
            peerCommand.Transaction = snapshot;
            peerCommand.CommandText = PeerSql;
            using SqliteDataReader reader = peerCommand.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0))
                {
                    continue;
                }
                string peer = reader.GetString(0);
                // Skips blank names, group chats ending in "@chatroom" (any case, e.g.
                // "Team@ChatRoom"), names in WellKnownSessionUsernames, and names starting with
                // lowercase "gh_".
                if (!string.IsNullOrWhiteSpace(peer) && !peer.EndsWith("@chatroom", StringComparison.OrdinalIgnoreCase) && !WellKnownSessionUsernames.Contains(peer)
                    && !peer.StartsWith("gh_", StringComparison.Ordinal))
                {
                    peers.Add(peer);
                }
            }
        }

        // A server id found under two usernames is stored once.
        HashSet<long> singleChatServerIds = new();
        foreach (string table in peers)
        {
            using SqliteCommand lookup = connection.CreateCommand();
            lookup.Transaction = snapshot;
            lookup.CommandText = ServerIdSql;
            // Each username is bound as a parameter. The variable name table does not mean a table
            // is selected.
            lookup.Parameters.AddWithValue("$peer", table);
            using SqliteDataReader rows = lookup.ExecuteReader();
            while (rows.Read())
            {
                singleChatServerIds.Add(rows.GetInt64(0));
            }
        }

        return new SourceContentSummary(peers.ToList(), singleChatServerIds);
    }
}

public sealed partial class SourceContentSummaryProvider
{
    /// <summary>Every chat of the cached copy (the messages table of OfflineDataStore).</summary>
    private const string PeerSql = "SELECT DISTINCT Username FROM messages";

    /// <summary>The positive server ids of one chat.</summary>
    private const string ServerIdSql = "SELECT ServerId FROM messages WHERE Username = $peer AND ServerId > 0";
}
