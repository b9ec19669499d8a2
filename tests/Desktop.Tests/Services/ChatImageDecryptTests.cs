using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Desktop.Tests.FileSystems;
using WeChatDecrypt.Desktop.Models;
using WeChatDecrypt.Desktop.Services;
using Xunit;

namespace Desktop.Tests.Services;

/// <summary>A chat image's .dat file (XOR, or V1 with its fixed AES key) decrypted and saved under its real extension; an emoticon's CDN download.</summary>
public sealed class ChatImageDecryptTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("p5-image-").FullName;
    private readonly byte[] jpeg = Fat32RecoveryTests.MinimalJpeg();

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string Write(string name, byte[] content)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task XorAndV1Files_DecryptToTheOriginalJpeg_AndNoiseGivesNothing()
    {
        var service = new ImageDecryptService();
        var output = Path.Combine(folder, "out");

        var xor = Write("xor.dat", jpeg.Select(value => (byte)(value ^ 0x5A)).ToArray());
        var saved = await service.DecryptAndSaveAsync(xor, output);
        Assert.Equal(Path.Combine(output, "xor.jpg"), saved);
        Assert.Equal(jpeg, File.ReadAllBytes(saved!));

        // V1: magic, AES length, XOR length, one byte; the AES-ECB head, the plain middle, the XOR tail.
        const int aesSize = 1024, xorSize = 100;
        using var aes = Aes.Create();
        aes.Key = Encoding.ASCII.GetBytes("cf4ca50806349f71");
        byte[] v1 =
        [
            0x07, 0x08, 0x56, 0x31, 0x08, 0x07, .. BitConverter.GetBytes(aesSize), .. BitConverter.GetBytes(xorSize), 1,
            .. aes.EncryptEcb(jpeg.AsSpan(0, aesSize), PaddingMode.PKCS7),
            .. jpeg.AsSpan(aesSize, jpeg.Length - aesSize - xorSize),
            .. jpeg.Skip(jpeg.Length - xorSize).Select(value => (byte)(value ^ 0x37)),
        ];
        saved = await service.DecryptAndSaveAsync(Write("v1.dat", v1), output, xorKey: 0x37);
        Assert.Equal(jpeg, File.ReadAllBytes(saved!));

        Assert.Null(await service.DecryptAndSaveAsync(Write("noise.dat", RandomNumberGenerator.GetBytes(3000)), output));
        Assert.Equal(2, Directory.GetFiles(output).Length);
    }

    [Fact]
    public async Task Emoticons_ACdnDownloadThatTimesOut_FailsThatMessageAlone()
    {
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var service = new EmoticonDecryptService { CdnUrlResolver = _ => Task.FromResult<string?>($"http://{silent.LocalEndpoint}/e.gif") };
        var message = new MessageInfo { MessageType = 47, Content = $"<msg><emoji md5=\"{new string('a', 32)}\"/></msg>" };

        await service.ApplyToMessagesAsync([message], folder, Path.Combine(folder, "out"), null);

        Assert.Equal(EmoticonDecryptService.ReasonLocalFileMissing, message.EmoticonStatusNote);
    }
}
