/*
 * Collects recovered contacts, messages, calls and notes in a mutable builder that snapshots them
 * as a report. It also provides helpers that work on a throwaway database copy, open read-only
 * SQLite connections, check the schema and screen timestamps, phone numbers and text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.PersonalData;

namespace Carving;

/// <summary>
/// Callers add items to the lists the getters return; BuildReport copies their current contents.
/// </summary>
internal sealed class ReportBuilder
{
    private readonly List<PersonalContactItem> _contacts = [];
    private readonly List<PersonalSmsItem> _sms = [];
    private readonly List<PersonalCallItem> _calls = [];
    private readonly List<string> _notes = [];
    private bool _needsPassword;
    public List<PersonalContactItem> GetContacts() => _contacts;
    public List<PersonalSmsItem> GetSms() => _sms;
    public List<PersonalCallItem> GetCalls() => _calls;
    public List<string> GetNotes() => _notes;
    public bool GetNeedsPassword() => _needsPassword;
    public void SetNeedsPassword(bool value) => _needsPassword = value;
    public string? ErrorReason { get; set; }
    public PersonalDataRecoveryReport BuildReport(string platform) => new(
        platform, _contacts, _sms, _calls, _needsPassword, ErrorReason, _notes);
}

internal static class RecoveryUtilities
{
    /// <summary>
    /// The action must finish with the copy before returning, since the temporary directory is
    /// deleted in finally even when the action throws.
    /// </summary>
    public static T WithTemporaryCopy<T>(string databasePath, Func<string, T> action, bool includeWal = true)
    {
        string directory = Directory.CreateTempSubdirectory("wecrypt_personal_").FullName;
        try
        {
            string copy = Path.Combine(directory, "copy.db");
            File.Copy(databasePath, copy);
            if (includeWal) CopySidecarFiles(databasePath, copy);
            return action(copy);
        }
        finally { Directory.Delete(directory, recursive: true); }
    }

    /// <summary>
    /// Copies only the -wal file, placing it beside the copy with the same suffix; returns false
    /// when the source has none.
    /// </summary>
    public static bool CopySidecarFiles(string databasePath, string targetPath)
    {
        if (!File.Exists(databasePath + "-wal")) return false;
        File.Copy(databasePath + "-wal", targetPath + "-wal");
        return true;
    }

    public static SqliteConnection OpenConnection(
        string databasePath, SqliteOpenMode mode = SqliteOpenMode.ReadOnly)
    {
        // Pooling is off so disposing the connection releases the file, which lets the temporary
        // copy be deleted; a failed Open disposes the connection before rethrowing.
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = databasePath, Mode = mode, Pooling = false
        };
        SqliteConnection connection = new(builder.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    public static void VerifyDatabase(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE name IN ('main.decrypted_conversations','main.decrypted_messages','main.decrypted_calls')";
        using SqliteDataReader reader = command.ExecuteReader();
        // Passes only when a row comes back with a count of zero.
        if (!reader.Read() || reader.GetInt32(0) != 0) throw new InvalidDataException("unsupported Proteus schema");
    }

    public static bool IsRecoverableError(Exception error)
        => error is SqliteException or IOException or UnauthorizedAccessException or InvalidDataException;

    /// <summary>
    /// Reparse points are skipped so recursion does not follow links.
    /// </summary>
    public static readonly EnumerationOptions RecursiveOptions = new()
    {
        RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Positive values below 10^12 are treated as seconds, so 1_700_000_000 becomes
    /// 1_700_000_000_000; all other values pass through unchanged.
    /// </summary>
    public static long NormalizeTimestamp(long value)
        => value > 0 && value < 1_000_000_000_000 ? value * 1000 : value;

    public static bool IsPlausibleTimestamp(long value)
        => value >= 631_152_000_000 && value < 4_102_444_800_000;

    public static bool IsPhoneNumber(string value)
    {
        int digitCount = 0;
        foreach (char character in value)
        {
            if (char.IsAsciiDigit(character)) digitCount++;
            else if (character is not (' ' or '+' or '#' or '*' or '(' or ')' or '-')) return false;
        }
        // "+1 (555) 010-9999" passes with 11 digits and length 17; "12" fails with too few digits.
        return digitCount is >= 3 and <= 20 && value.Length <= 32;
    }

    /// <summary>
    /// Rejects blank text, the replacement character and control characters other than tab, newline
    /// and carriage return.
    /// </summary>
    public static bool IsReadableText(string? value)
        => !string.IsNullOrWhiteSpace(value) && !value.Contains('\uFFFD')
           && value.All(character => !char.IsControl(character) || character is '\t' or '\n' or '\r');
}
