using System.IO;
using System.Security.Cryptography;
using System.Text;
using AdbBackup;
using Microsoft.Data.Sqlite;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;

namespace Records
{
    /// <summary>
    /// Links one Android message to its media file under the account's media root (image2, voice2,
    /// video and the attachment store), counts the outcome, and copies the file into the staged
    /// package when an exporter is handed in.
    /// </summary>
    internal sealed partial class MediaExporter
    {
        private const string ThumbnailPrefix = "THUMBNAIL_DIRPATH://";

        internal Task ExportAsync(
            MessageInfo message,
            string? mediaPath,
            MessageIndex? messageIndex,
            AttachmentResolver? attachmentResolver,
            MediaKeyStore? keyStore,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? relative;
            switch (message.MessageType)
            {
                case 3:
                    relative = keyStore?.FindImagePath(message.ServerId) ?? ImagePath(mediaPath);
                    break;
                case 34:
                    relative = VoicePath(mediaPath);
                    break;
                case 43:
                    relative = string.IsNullOrWhiteSpace(mediaPath) ? null : "video/" + mediaPath.Trim() + ".mp4";
                    break;
                case 49:
                    relative = attachmentResolver?.FindLocation(message)?.Key;
                    break;
                default:
                    return Task.CompletedTask;
            }

            if (relative is null && messageIndex is not null)
            {
                relative = messageIndex.ResolveUsername(message, out bool ambiguous);
                if (ambiguous)
                {
                    rejectedCount++;
                    return Task.CompletedTask;
                }
            }

            if (string.IsNullOrWhiteSpace(relative))
            {
                unavailableCount++;
                return Task.CompletedTask;
            }

            // The file must stay inside the media root, with no link on its way out of it.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectoryPath));
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !HasNoReparsePoints(Path.GetDirectoryName(full)))
            {
                rejectedCount++;
                return Task.CompletedTask;
            }

            if (!File.Exists(full))
            {
                missingCount++;
                return Task.CompletedTask;
            }

            message.FilePath = Exporter is null
                ? full
                : Exporter.ExportBytes(full, File.ReadAllBytes(full), null, false);
            exportedCount++;
            return Task.CompletedTask;
        }

        /// <summary>
        /// "THUMBNAIL_DIRPATH://th_&lt;md5&gt;" names image2/&lt;md5[0..2]&gt;/&lt;md5[2..4]&gt;/th_&lt;md5&gt;.
        /// </summary>
        private static string? ImagePath(string? mediaPath)
        {
            if (string.IsNullOrWhiteSpace(mediaPath))
                return null;
            string name = mediaPath.StartsWith(ThumbnailPrefix, StringComparison.Ordinal)
                ? mediaPath[ThumbnailPrefix.Length..]
                : mediaPath;
            string hash = name.StartsWith("th_", StringComparison.Ordinal) ? name[3..] : name;
            return hash.Length < 4 ? null : $"image2/{hash[..2]}/{hash[2..4]}/{name}";
        }

        /// <summary>
        /// A voice file "x" lives at voice2/&lt;md5(x)[0..2]&gt;/&lt;md5(x)[2..4]&gt;/msg_x.amr.
        /// </summary>
        private static string? VoicePath(string? mediaPath)
        {
            if (string.IsNullOrWhiteSpace(mediaPath))
                return null;
            string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(mediaPath))).ToLowerInvariant();
            return $"voice2/{hash[..2]}/{hash[2..4]}/msg_{mediaPath}.amr";
        }
    }

    /// <summary>
    /// The full-size image paths of the image table (ImgInfo2: msgSvrId → bigImgPath), looked up
    /// one message at a time through one prepared command.
    /// </summary>
    internal sealed class MediaKeyStore : IDisposable
    {
        private readonly SqliteCommand? command;

        private MediaKeyStore(SqliteCommand? command)
        {
            this.command = command;
        }

        internal static async Task<MediaKeyStore> LoadAsync(SqliteConnection connection, CancellationToken cancellationToken)
        {
            var columns = await WeChatAndroidImportReader.LoadColumnNamesAsync(connection, "ImgInfo2", cancellationToken);
            if (!columns.Contains("msgSvrId") || !columns.Contains("bigImgPath"))
                return new MediaKeyStore(null);
            var command = connection.CreateCommand();
            command.CommandText = "SELECT bigImgPath FROM ImgInfo2 WHERE msgSvrId = @id AND bigImgPath IS NOT NULL AND bigImgPath != '' LIMIT 1";
            command.Parameters.Add("@id", SqliteType.Integer);
            return new MediaKeyStore(command);
        }

        /// <summary>The image2 path of the full-size image, or null when the table has none.</summary>
        internal string? FindImagePath(long serverId)
        {
            if (command is null || serverId == 0)
                return null;
            command.Parameters["@id"].Value = serverId;
            if (command.ExecuteScalar() is not string name || name.Length < 4)
                return null;
            return $"image2/{name[..2]}/{name[2..4]}/{name}";
        }

        public void Dispose() => command?.Dispose();
    }
}

namespace WeChatDecrypt.Desktop.Services
{
    /// <summary>The name of the offline store inside a published Android media package.</summary>
    internal static class MediaPackageMaterializer
    {
        public const string PackageFileName = "offline_package.db";
    }
}
