namespace WeChatDecrypt.Desktop.Services.Interfaces;

/// <summary>
/// Provides export operations for decrypted WeChat data.
/// </summary>
public interface IExportService
{
    /// <summary>
    /// Exports all contacts from the decrypted contact database to a CSV file.
    /// </summary>
    /// <param name="outputPath">Destination CSV file path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ExportContactsAsync(string outputPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports chat messages for a specific contact/chatroom to a CSV file.
    /// </summary>
    /// <param name="chatDbPath">Decrypted chat database path.</param>
    /// <param name="username">The WeChat contact username.</param>
    /// <param name="outputPath">Destination CSV file path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ExportChatAsync(string chatDbPath, string username, string outputPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Exports all available data (contacts + all chat messages) to a directory.
    /// </summary>
    /// <param name="exportDir">Output directory.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ExportAllAsync(string exportDir, CancellationToken cancellationToken = default);
}
