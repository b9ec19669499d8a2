/*
 * Two immutable records hold one contact and one group membership each; as records, they compare
 * by value, so instances with equal fields are equal.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ZstdSharp;

namespace WeChatDecrypt.Recovery.Core.HarmonyWechat;

public sealed record HarmonyAlitaContact(
    string? Username,
    string? Nickname,
    string? Remark,
    string? Alias,
    long? LocalType,
    long? DeleteFlag,
    long? SvrType,
    long? VerifyFlag,
    string? SmallAvatarUrl,
    string? BigAvatarUrl,
    string? AvatarMd5,
    string? Description,
    long? Gender,
    string? Signature,
    string? Country,
    string? Province,
    string? City,
    bool IsGroup,
    string? GroupOwner,
    string? GroupAnnouncement,
    string? LocalAvatarPath);

/// <summary>
/// Unlike the contact, both usernames here are non-nullable, while DisplayName may be absent.
/// </summary>
public sealed record HarmonyAlitaGroupMember(
    string GroupUsername,
    string MemberUsername,
    string? DisplayName,
    bool IsOwner);
