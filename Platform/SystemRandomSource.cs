/*
 * Fills buffers with cryptographically secure random bytes from RandomNumberGenerator through one
 * shared, private-constructed instance.
 */
namespace Platform
{
    using System;
    using System.Security.Cryptography;
    using Backup;

	internal sealed class SystemRandomSource : IBufferFiller
	{
		internal static SystemRandomSource Shared
		{
			get => instance;
		}

		private SystemRandomSource()
		{}

		public void FillBuffer(Span<byte> data)
		{
			RandomNumberGenerator.Fill(data);
		}

		private static readonly SystemRandomSource instance = new();
	}
}
