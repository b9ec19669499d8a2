using System.Collections.Generic;
using Records;

namespace WeChatDecrypt.Desktop.Services;

/// <summary>
/// 注册表的变更操作：据当前快照求出应用后的新快照。
/// </summary>
public abstract record RegistryOperation
{
    /// <summary>
    /// The private protected constructor keeps derived records inside this assembly, so the set of
    /// operations stays closed.
    /// </summary>
    private protected RegistryOperation()
    {
    }

    /// <summary>
    /// 操作携带的按 source_id 的 digest；不携带时为 null。
    /// </summary>
    internal virtual IReadOnlyDictionary<string, string>? SourceDigests => null;

    internal abstract RegistrySnapshot Apply(RegistrySnapshot snapshot, RegistryOperationIndex current);
}
