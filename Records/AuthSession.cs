/*
 * Holds the data for a signed-in session: small records that pair handles or identifiers with
 * tokens, and the mutable AuthSession with the user's tokens, membership state, credits and
 * pending delivery redemptions. Every string and collection property starts non-null. Only Credits
 * and MembershipExpiresAt can be null.
 */
using System;
using System.Collections.Generic;
#pragma warning disable CS0612,CS0618,CS0628,CS1591,CS3021,CS8073,CS0104,CA1416
#pragma warning disable CS0436
namespace Records
{
    sealed record SessionBinding(LoadState Handle, string Label);
    sealed record TokenRecord(string Token, long ExpiresAtUnix, string Detail)
    {
        /// <summary>
        /// Returns the UiStrings.Ih text in place of the record's default member listing, and
        /// passes it none of this record's values.
        /// </summary>
        public override string ToString() => Localization.UiStrings.Ih();
    }
    sealed record TokenBinding(Guid Identifier, TokenRecord TokenRecord)
    {
        /// <summary>
        /// Like TokenRecord, this passes none of the record's values to UiStrings.IJ.
        /// </summary>
        public override string ToString() => Localization.UiStrings.IJ();
    }
}
namespace WeChatDecrypt.Desktop.Services {
    public sealed class AuthSession
    {
	    public string Username { get; set; } = string.Empty;
	    public string AccessToken { get; set; } = string.Empty;
	    public DateTimeOffset AccessExpiresAtUtc { get; set; }
	    public string RefreshToken { get; set; } = string.Empty;
	    public DateTimeOffset? MembershipExpiresAt { get; set; }
			public string[] Modules { get; set; } = Array.Empty<string>();
	    public string MembershipStatus { get; set; } = string.Empty;
	    public Dictionary<string, int>? Credits { get; set; }
	    public List<PendingDeliveryRedeem> PendingDeliveryRedeems { get; set; } = new();
	    public DateTimeOffset LastServerContactUtc { get; set; }
	    public double ServerTimeOffsetSeconds { get; set; }
	    /// <summary>
	    /// Only the seconds value is written by System.Text.Json, and this wrapper converts both
	    /// ways. For example, setting 2.5 minutes stores 150, and reading 150 gives 00:02:30.
	    /// </summary>
	    [System.Text.Json.Serialization.JsonIgnore]
	    public TimeSpan ServerTimeOffset
	    {
		    get => TimeSpan.FromSeconds(ServerTimeOffsetSeconds);
		    set => ServerTimeOffsetSeconds = value.TotalSeconds;
	    }
    }
}
