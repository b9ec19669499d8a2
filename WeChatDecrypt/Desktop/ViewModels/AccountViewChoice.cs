/*
 * Record for one merged account view: its display name, logical id, contributing sources and merge
 * inventory.
 */
using System.Collections.Generic;
using WeChatDecrypt.Desktop.Services;

#nullable enable

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed record AccountViewChoice(
	string DisplayName,
	string LogicalId,
	IReadOnlyList<AccountSourceChoice> Sources,
	IReadOnlyList<MergeWorkflowSource> Inventory);
