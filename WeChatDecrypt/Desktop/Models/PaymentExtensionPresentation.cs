/*
 * Holds display data for payment-style extended content: a title, a summary and labelled values
 * with an optional tone, while the detail form carries only fields.
 */
using System.Collections.Generic;

namespace WeChatDecrypt.Desktop.Models;

public sealed record ExtendedContentPaymentField(string Label, string Value, string Tone = "");

public sealed class ExtendedContentPaymentPresentation
{
    public string Title { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public IReadOnlyList<ExtendedContentPaymentField> Fields { get; init; } = [];
}

public sealed class ExtendedContentDetailPresentation
{
    public IReadOnlyList<ExtendedContentPaymentField> Fields { get; init; } = [];
}
