/*
 * The identity that a customer-service launch carries, as the server signed it.
 */
namespace WeChatDecrypt.Recovery.Core.Services;

public sealed record KefuSignedIdentity(string Payload, string Signature);
