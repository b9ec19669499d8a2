/*
 * Reports malformed Smart Switch backup data as a FormatException, so general format-error
 * handlers also catch it.
 */
using System;

namespace WeChatDecrypt.Recovery.Core.Acquisition.Samsung;

public sealed class SamsungSmartSwitchFormatException : FormatException
{
    internal SamsungSmartSwitchFormatException(string message) : base(message)
    {
        // ReasonCode always holds the same text as Message.
        ReasonCode = message;
    }
    public string ReasonCode { get; }
}
