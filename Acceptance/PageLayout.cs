using System;
using System.Collections.Generic;
using App.Records;
#nullable disable
namespace Acceptance;

/// <summary>
///     Represents a version of a document with its identifier, title and timestamps.
/// </summary>
/// <param name="Id">
///     The identifier of the document version.
/// </param>
/// <param name="Title">
///     The title of the document version.
/// </param>
/// <param name="CreatedAt">
///     The date and time when the version was created.
/// </param>
/// <param name="ModifiedAt">
///     The date and time when the version was last modified.
/// </param>
internal sealed record DocumentVersion(
    Guid Id,
    string Title,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt)
{
    /// <summary>
    /// Only Id appears in the summary; Title and both timestamps are left out.
    /// </summary>
    public override string ToString() =>
        $"{Localization.UiStrings.aJG()}{Id.ToString(Localization.UiStrings.Dp())}";
}

/// <summary>
///     Represents a key and its associated value.
/// </summary>
/// <param name="Key">
///     The key of the pair.
/// </param>
/// <param name="Value">
///     The value of the pair.
/// </param>
internal sealed record LabelPair(
    string Key,
    string Value)
{
    /// <summary>
    /// Always returns the same fixed text, so Key and Value never appear in the summary.
    /// </summary>
    public override string ToString() => Localization.UiStrings.aJi();
}

/// <summary>
///     Represents a link to a page with its title and address.
/// </summary>
/// <param name="Page">
///     The page the link refers to.
/// </param>
/// <param name="Title">
///     The title of the link.
/// </param>
/// <param name="Url">
///     The address of the link.
/// </param>
internal sealed record PageLink(FlushKind Page, string Title, string Url)
{
    /// <summary>
    /// Title and Url are left out, so links to the same page print alike.
    /// </summary>
    public override string ToString() => Page.ToString();
}

/// <summary>
///     Represents a section made of a root item, its labels and an optional link.
/// </summary>
/// <param name="Root">
///     The root item of the section.
/// </param>
/// <param name="Items">
///     The labels contained in the section.
/// </param>
/// <param name="Link">
///     The link associated with the section.
/// </param>
internal sealed record Section(Priority Root, IReadOnlyList<LabelPair> Items, PageLink Link)
{
    /// <summary>
    /// Generated equality compares Items by list reference, not by contents. The summary shows only
    /// the value taken from Root, so sections with different labels or links can print alike.
    /// </summary>
    public override string ToString() =>
        $"{Localization.UiStrings.aJk()}{Root.SiteAccountId.ToString(Localization.UiStrings.Dp())}";
}

/// <summary>
///     Represents the layout of a page, including paging, grid size and additional options.
/// </summary>
/// <param name="PageNumber">
///     The number of the page.
/// </param>
/// <param name="PageSize">
///     The size of the page.
/// </param>
/// <param name="Title">
///     The title of the page.
/// </param>
/// <param name="Tags">
///     The tags attached to the page.
/// </param>
/// <param name="Rows">
///     The number of rows.
/// </param>
/// <param name="Columns">
///     The number of columns.
/// </param>
/// <param name="Layout">
///     The layout kind of the page.
/// </param>
/// <param name="Mode">
///     The optional mode of the page.
/// </param>
/// <param name="Properties">
///     The additional properties of the page.
/// </param>
internal sealed record PageLayout(
    int PageNumber,
    int PageSize,
    string Title,
    IReadOnlyList<string> Tags,
    int Rows,
    int Columns,
    SinkKind Layout,
    SearchScope? Mode,
    IReadOnlyDictionary<string, RetryPolicy> Properties)
{
    /// <summary>
    /// Generated equality compares Tags and Properties by reference, so two layouts with the same
    /// tags in separate lists are unequal. The summary prints only PageNumber, PageSize and Layout,
    /// each joined by the same separator; Title, grid size, Tags and Mode are left out.
    /// </summary>
    public override string ToString() =>
        $"{Localization.UiStrings.aJm()}{PageNumber}{Localization.UiStrings.kF()}{PageSize}{Localization.UiStrings.kF()}{Layout}";
}
