/*
 * Reports how far one asset's download has got; fraction and percent are null when the total is
 * unknown or not positive.
 */
using System;
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
public sealed record AssetDownloadProgress(string AssetId, long BytesReceived, long? TotalBytes)
{
	public double? Fraction
	{
		get
		{
			if (TotalBytes is long value && value > 0)
			{
				double num = BytesReceived / (double)value;
				// Clamped to 0..1, so 150 of 100 bytes gives 1.0.
				return (num > 1.0) ? 1.0 : ((num < 0.0) ? 0.0 : num);
			}
			return null;
		}
	}
	public int? Percent
	{
		get
		{
			double? fraction = Fraction;
			if (!fraction.HasValue)
			{
				return null;
			}
			// A fraction of 0.125 gives 12.5, which rounds away from zero to 13.
			return (int)Math.Round(fraction.GetValueOrDefault() * 100.0, MidpointRounding.AwayFromZero);
		}
	}
}
