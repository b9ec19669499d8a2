namespace WeChatDecrypt.Recovery.Core.Packaging;

public enum BundledToolStatus
{
    Found,
    NotFound,
    HashMismatch,
    UnsafePath,
    FileAccessFailed,
    InvalidToolDefinition,
    InvalidEnvironmentPath,
}
