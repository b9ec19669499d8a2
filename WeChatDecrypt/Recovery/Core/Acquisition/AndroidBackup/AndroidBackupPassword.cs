/*
 * Holds a private copy of a backup password after rejecting unpaired UTF-16 surrogates. Reads go
 * through a volatile read that throws once disposed. Dispose atomically takes the array and zeroes
 * its bytes, so repeated or concurrent disposal clears it only once.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace WeChatDecrypt.Recovery.Core.Acquisition.AndroidBackup;

public sealed class AndroidBackupPassword : IDisposable
{
    private char[]? characters;

    private AndroidBackupPassword(char[] characters)
    {
        this.characters = characters;
    }

    public static AndroidBackupPassword CopyFrom(ReadOnlySpan<char> password)
    {
        ValidatePlatformPassword(password);
        return new AndroidBackupPassword(password.ToArray());
    }

    internal ReadOnlySpan<char> AsSpan() => GetCharacters();

    internal bool IsEmpty => GetCharacters().Length == 0;

    public void Dispose()
    {
        // Exchange hands the array to exactly one caller; later calls see null and do nothing.
        var current = Interlocked.Exchange(ref characters, null);
        if (current is not null)
        {
            CryptographicOperations.ZeroMemory(
                MemoryMarshal.AsBytes(current.AsSpan()));
        }
    }

    private char[] GetCharacters() =>
        Volatile.Read(in characters)
        ?? throw new ObjectDisposedException(nameof(AndroidBackupPassword));

    private static void ValidatePlatformPassword(ReadOnlySpan<char> password)
    {
        for (var index = 0; index < password.Length; index++)
        {
            var character = password[index];
            if (char.IsHighSurrogate(character))
            {
                // A high surrogate must be followed by a low one; a lone high surrogate at the
                // last index fails here.
                if (index + 1 >= password.Length || !char.IsLowSurrogate(password[index + 1]))
                {
                    throw new ArgumentException(
                        "android_backup_password_invalid_utf16",
                        nameof(password));
                }

                // Skips the low surrogate just checked, so the next test does not treat it as
                // unpaired.
                index++;
                continue;
            }

            if (char.IsLowSurrogate(character))
            {
                throw new ArgumentException(
                    "android_backup_password_invalid_utf16",
                    nameof(password));
            }
        }
    }
}
