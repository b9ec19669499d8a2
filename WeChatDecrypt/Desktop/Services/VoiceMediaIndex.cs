using Records;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// Voice messages of a decrypted media database (VoiceInfo: server id, local id, create time and
/// the SILK payload). Each payload is written once to the voice output folder as
/// &lt;server id&gt;.silk, and voice messages (type 34) get that file as their path.
/// </summary>
public sealed class VoiceMediaIndex
{
    private const string VoiceQuery = "SELECT svr_id, local_id, create_time, voice_data FROM VoiceInfo";

    private readonly Dictionary<long, string> pathByServerId = new();
    private readonly Dictionary<string, int> rejectionReasons = new(StringComparer.Ordinal);

    public int RawCount { get; private set; }
    public int ParsedCount { get; private set; }
    public int RejectedCount { get; private set; }
    public int ExportedCount { get; private set; }
    public IReadOnlyDictionary<string, int> RejectionReasons => rejectionReasons;

    /// <summary>
    /// A missing database or output folder gives an empty index.
    /// </summary>
    public static Task<VoiceMediaIndex> CreateAsync(string? decryptedMediaDatabase, string? voiceOutputDirectory, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            var index = new VoiceMediaIndex();
            if (string.IsNullOrWhiteSpace(decryptedMediaDatabase) || !File.Exists(decryptedMediaDatabase) || string.IsNullOrWhiteSpace(voiceOutputDirectory))
                return index;
            Directory.CreateDirectory(voiceOutputDirectory);
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = decryptedMediaDatabase, Mode = SqliteOpenMode.ReadOnly }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = VoiceQuery;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                index.RawCount++;
                if (reader.IsDBNull(0) || reader.GetInt64(0) <= 0)
                {
                    index.Reject("missing_server_id");
                    continue;
                }
                if (reader.IsDBNull(3) || reader.GetValue(3) is not byte[] { Length: > 0 } payload)
                {
                    index.Reject("missing_voice_data");
                    continue;
                }
                var serverId = reader.GetInt64(0);
                index.ParsedCount++;
                var path = Path.Combine(voiceOutputDirectory, serverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".silk");
                if (!File.Exists(path) || new FileInfo(path).Length != payload.Length)
                    File.WriteAllBytes(path, payload);
                if (index.pathByServerId.TryAdd(serverId, path))
                    index.ExportedCount++;
            }
            return index;
        }, cancellationToken);

    public void Enrich(MessageInfo message)
    {
        if (message.MessageType == 34 && string.IsNullOrEmpty(message.FilePath) && pathByServerId.TryGetValue(message.ServerId, out var path))
            message.FilePath = path;
    }

    private void Reject(string reason)
    {
        RejectedCount++;
        CountHelper.Increment(rejectionReasons, reason);
    }
}
