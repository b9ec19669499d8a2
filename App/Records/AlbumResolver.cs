/*
 * Resolves the id of a newly created album by comparing album listings loaded before and after
 * creation. An explicit album id on the request wins if it passes the id check. Otherwise the
 * name, both page loads and their tags must pass checks. Every earlier album must keep its id,
 * name and relative order, and exactly one new album must appear, carrying the requested name. Any
 * failed check gives a failed result with a localized message.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Acceptance;
using Localization;

namespace App.Records;
internal static class AlbumResolver
{
  internal static ResolutionResult<string> ResolveAlbumId(string albumName, ResolutionRequest request, PageLoadResult<Album> before, PageLoadResult<Album> after)
  {
    if (request is not null && request.GetAlbumId() is not null)
    {
      return AlbumRequestBuilder.IsValidId(request.GetAlbumId()) ? new(true, request.GetAlbumId(), null) : Fail(UiStrings.AlbumNotResolved());
    }
    if (!IsValidAlbumName(albumName) || request is null)
    {
      return Fail(UiStrings.AlbumNameInvalid());
    }
    if (before is null || after is null || before.Error is not null || after.Error is not null || !HasMatchingTags(before.Tag, after.Tag))
    {
      return Fail(UiStrings.AlbumNotResolved());
    }
    if (!TryIndexAlbums(before.Items, out var beforeById, out var beforeOrder) || !TryIndexAlbums(after.Items, out var afterById, out var afterOrder))
    {
      return Fail(UiStrings.AlbumNotResolved());
    }
    var retained = new List<string>();
    foreach (var id in afterOrder)
    {
      if (beforeById.ContainsKey(id))
      {
        retained.Add(id);
      }
    }
    // Filters the new order down to the old ids, e.g. before [a,b] and after [a,x,b] gives [a,b]
    // and passes, while after [b,a] fails.
    if (!retained.SequenceEqual(beforeOrder, StringComparer.Ordinal))
    {
      return Fail(UiStrings.AlbumNotResolved());
    }
    foreach (var (id, name) in beforeById)
    {
      if (!afterById.TryGetValue(id, out var afterName) || !StringComparer.Ordinal.Equals(name, afterName))
      {
        return Fail(UiStrings.AlbumNotResolved());
      }
    }
    string? newId = null;
    var newCount = 0;
    foreach (var id in afterOrder)
    {
      if (beforeById.ContainsKey(id))
      {
        continue;
      }
      newCount++;
      newId = id;
    }
    // Two new albums give newCount 2 and fail, even if one has the requested name.
    return newCount == 1 && newId is not null && StringComparer.Ordinal.Equals(afterById[newId], albumName) ? new(true, newId, null) : Fail(UiStrings.AlbumNotResolved());
  }

  private static bool HasMatchingTags(RequestTag first, RequestTag second)
  {
    // Scope and Policy are checked only on the first tag; the second must equal it by ==.
    return first is not null && second is not null && first.Scope == ProbeStatus.Verified && first.Policy == 0 && first == second;
  }

  private static bool TryIndexAlbums(IReadOnlyList<Album> albums, out Dictionary<string, string> byId, out string[] order)
  {
    byId = new(StringComparer.Ordinal);
    if (albums is null)
    {
      order = Array.Empty<string>();
      return false;
    }
    var ids = new List<string>(albums.Count);
    foreach (var album in albums)
    {
      // A null album, an invalid id or a duplicate id rejects the whole listing, so later steps
      // can rely on unique ids.
      if (album is null || !AlbumRequestBuilder.IsValidId(album.GetId()) || !byId.TryAdd(album.GetId(), album.Name))
      {
        order = Array.Empty<string>();
        return false;
      }
      ids.Add(album.GetId());
    }
    order = ids.ToArray();
    return true;
  }

  private static bool IsValidAlbumName(string name)
  {
    if (string.IsNullOrEmpty(name))
    {
      return false;
    }
    var count = 0;
    var remaining = name.AsSpan();
    while (!remaining.IsEmpty)
    {
      // Counts Unicode scalar values, so a surrogate pair counts once; unpaired surrogates,
      // control characters or more than 30 scalars reject the name.
      if (Rune.DecodeFromUtf16(remaining, out var rune, out var consumed) != OperationStatus.Done || Rune.IsControl(rune) || ++count > 30)
      {
        return false;
      }
      remaining = remaining[consumed..];
    }
    return count > 0;
  }

  private static ResolutionResult<string> Fail(string message)
  {
    return new(false, null, new ErrorInfo(message, null, null));
  }
}
