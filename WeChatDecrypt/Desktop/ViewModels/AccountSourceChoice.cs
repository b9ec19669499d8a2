/*
 * Pairs one account with the identifier of its source.
 */
using WeChatDecrypt.Recovery.Core.Models;

#nullable enable

namespace WeChatDecrypt.Desktop.ViewModels;

public sealed record AccountSourceChoice(string SourceId, WeChatAccountInfo Account)
{
	/// <summary>
	/// Reads through to the wrapped account's display name.
	/// </summary>
	public string DisplayName => Account.DisplayName;
}
