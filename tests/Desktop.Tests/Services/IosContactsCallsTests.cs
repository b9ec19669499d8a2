using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>The iPhone contacts and calls: AddressBook and CallHistory of an unencrypted backup, found through its manifest.</summary>
public sealed class IosContactsCallsTests : IDisposable
{
    private readonly string backup = Directory.CreateTempSubdirectory("p5-ioscontacts-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(backup, recursive: true);
    }

    private void Run(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private string BackupFile(string fileId, string domain, string relativePath)
    {
        Run(Path.Combine(backup, "Manifest.db"), $"INSERT INTO Files VALUES ('{fileId}', '{domain}', '{relativePath}')");
        return Path.Combine(Directory.CreateDirectory(Path.Combine(backup, fileId[..2])).FullName, fileId);
    }

    [Fact]
    public async Task Parse_ReadsContactsWithLabelledValuesAndCalls_AndRejectsEmptyRows()
    {
        Run(Path.Combine(backup, "Manifest.db"), "CREATE TABLE Files (fileID TEXT, domain TEXT, relativePath TEXT)");
        Run(BackupFile("31bb7ba8914766d4ba40d6dfb6113c8b614be442", "HomeDomain", "Library/AddressBook/AddressBook.sqlitedb"),
            "CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY, FIRST TEXT, LAST TEXT, MIDDLE TEXT, NICKNAME TEXT, ORGANIZATION TEXT, DEPARTMENT TEXT, JOBTITLE TEXT, NOTE TEXT, CreationDate INTEGER, ModificationDate INTEGER);" +
            "CREATE TABLE ABMultiValue (record_id INTEGER, property INTEGER, label INTEGER, value TEXT);" +
            "CREATE TABLE ABMultiValueLabel (value TEXT);" +
            "INSERT INTO ABMultiValueLabel VALUES ('Mobile');" +
            "INSERT INTO ABPerson VALUES (1, 'San', 'Zhang', NULL, NULL, NULL, NULL, NULL, NULL, 0, 0);" +
            "INSERT INTO ABPerson VALUES (2, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 0, 0);" +
            "INSERT INTO ABMultiValue VALUES (1, 3, 1, '13800000000'), (1, 4, 0, 'z@example.com'), (1, 5, 0, 'ignored');");
        Run(BackupFile("5a4935c78a5255723f707230a451d79c540d2741", "WirelessDomain", "Library/CallHistoryDB/CallHistory.storedata"),
            "CREATE TABLE ZCALLRECORD (Z_PK INTEGER PRIMARY KEY, ZADDRESS TEXT, ZDATE REAL, ZDURATION REAL, ZANSWERED INTEGER, ZORIGINATED INTEGER);" +
            "INSERT INTO ZCALLRECORD VALUES (1, ' 10086 ', 100.6, 30, 1, 0), (2, '  ', 200, 0, 0, 1);");

        var result = await IosContactsCallsParser.ParseAsync(backup);

        var contact = Assert.Single(result.ContactRecords);
        Assert.Equal(("ZhangSan", "Mobile：13800000000", "z@example.com"), (contact.DisplayName, Assert.Single(contact.Phones), Assert.Single(contact.Emails)));
        var call = Assert.Single(result.CallRecords);
        Assert.Equal(("10086", 978307301L, true, false), (call.Address, call.CallTime, call.IsAnswered, call.IsOutgoing));
        // The nameless contact with nothing in it and the call without a number are counted as rejected.
        Assert.Equal((1L, 1L), (result.Contacts.RejectedRows, result.Calls.RejectedRows));
        Assert.True(result.IsBalanced);
    }
}
