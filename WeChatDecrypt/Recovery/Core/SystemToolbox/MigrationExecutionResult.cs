namespace WeChatDecrypt.Recovery.Core.SystemToolbox;

/// <summary>迁移执行结果。失败时 <see cref="Success"/> 为 false 且 <see cref="BackupPath"/> 指向失败现场。</summary>
/// <param name="Success">是否成功移动到目标路径，并已在原路径放置可选的回退联接。</param>
/// <param name="SourcePath">原始目录。</param>
/// <param name="TargetPath">目标目录。</param>
/// <param name="BackupPath">失败时的保留副本路径；成功时为空。</param>
/// <param name="CopiedFiles">实际处理的文件条目数。</param>
/// <param name="CopiedBytes">实际处理的总字节数。</param>
/// <param name="ErrorMessage">失败原因；成功时为空。</param>
public sealed record MigrationExecutionResult(
    bool Success,
    string SourcePath,
    string TargetPath,
    string BackupPath,
    int CopiedFiles,
    long CopiedBytes,
    string ErrorMessage = null);
