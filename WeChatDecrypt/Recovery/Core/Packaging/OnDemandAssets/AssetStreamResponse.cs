/*
 * Wraps downloaded content with its length and final URI; disposing the wrapper disposes the
 * content stream.
 */
using System;
using System.IO;
namespace WeChatDecrypt.Recovery.Core.Packaging.OnDemandAssets;
public sealed record AssetStreamResponse(Stream Content, long? ContentLength, Uri FinalUri) : IDisposable
{
	public void Dispose()
	{
		Content.Dispose();
	}
}
