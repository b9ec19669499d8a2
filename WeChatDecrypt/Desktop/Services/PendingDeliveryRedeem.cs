/*
 * Serializable entry for a delivery-token redemption that is still outstanding, stored in
 * AuthSession's list.
 */
using System;
#pragma warning disable CS0612,CS0618,CS0628,CS1591,CS3021,CS8073,CS0104,CA1416
using System.Text.Json.Serialization;

namespace WeChatDecrypt.Desktop.Services;

public sealed class PendingDeliveryRedeem
{
    public string DeliveryToken { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Stays at DateTimeOffset.MinValue if never set.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
    /// <summary>
    /// Free-form stage label, empty by default.
    /// </summary>
    public string Phase { get; set; } = string.Empty;
}
