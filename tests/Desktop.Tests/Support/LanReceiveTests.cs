using System.Net;
using System.Net.Sockets;
using Records;
using Xunit;

namespace Desktop.Tests.Support;

public sealed class LanReceiveTests
{
    [Fact]
    public async Task Session_ListensOnLoopbackAndServesAPeerThenShutsDown()
    {
        string folder = Directory.CreateTempSubdirectory("p4-lan-").FullName;
        try
        {
            using var session = new LanBackupSession(IPAddress.Loopback, folder);
            var address = new Uri(session.GetUploadUrl());
            Assert.Equal("127.0.0.1", address.Host);
            Assert.EndsWith("#token=" + session.GetSessionToken(), session.GetUploadUrl());

            // The receiver answers a local peer and then closes the connection.
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, address.Port);
                var stream = client.GetStream();
                await stream.WriteAsync("GET /clone HTTP/1.1\r\n\r\n"u8.ToArray());
                var reply = new byte[4096];
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                int read = await stream.ReadAsync(reply, timeout.Token);
                Assert.True(read > 0);
            }

            for (int wait = 0; wait < 100 && !session.IsIdle(); wait++)
            {
                await Task.Delay(50);
            }
            Assert.True(session.TryBeginShutdown(out Task shutdown));
            await shutdown.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Session_RefusesAnAddressOutsideTheLocalNetwork()
    {
        string folder = Directory.CreateTempSubdirectory("p4-lan-").FullName;
        try
        {
            Assert.Throws<ArgumentException>(() => new LanBackupSession(IPAddress.Parse("203.0.113.7"), folder));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
