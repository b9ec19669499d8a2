/*
 * Holds one recovered conversation summary as a positional record, so its equality, copying,
 * deconstruction and printing all follow the constructor parameters.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using K4os.Compression.LZ4;
using ZstdSharp;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

/// <summary>
/// Nullable long fields can be null, which is distinct from zero; the strings and MessageCount
/// cannot.
/// </summary>
public sealed record HarmonyAlitaConversation(
    string Username,
    long? Type,
    long? UnreadCount,
    bool IsTop,
    string Summary,
    long? LastTimestamp,
    long? SortTimestamp,
    long? LastMsgType,
    string LastSender,
    string LastSenderDisplayName,
    int MessageCount);
