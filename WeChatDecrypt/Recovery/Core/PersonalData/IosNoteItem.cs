/*
 * Immutable record for one recovered note, carrying its metadata, decoded body text and deletion
 * flags.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace WeChatDecrypt.Recovery.Core.PersonalData;

public sealed record IosNoteItem(
    long NoteId,
    string Title,
    string Summary,
    long ModifiedUnixSeconds,
    bool MarkedForDeletion,
    bool BodyDecoded,
    string BodyText,
    string BodySource,
    bool IsDeleted,
    string RecoverySource);
