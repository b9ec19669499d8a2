/*
 * Immutable record bundling one merge source's root and data paths with its accounts and string
 * metadata.
 */
using System.Collections.Generic;
using WeChatDecrypt.Recovery.Core.Models;

#nullable enable

namespace AdbBackup;

internal sealed record MergeSnapshot(
	string RootPath,
	string DataPath,
	IReadOnlyList<WeChatAccountInfo> Accounts,
	IReadOnlyDictionary<string, string> Metadata);
