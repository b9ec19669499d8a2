using Microsoft.Data.Sqlite;
using WeChatDecrypt.Recovery.Core.PersonalData;
using Xunit;

namespace Desktop.Tests.CoreServices;

/// <summary>
/// Phone-number attribution (with a local prefix database), and leftover
/// images of the iOS chat app's Photo Data folder.
/// </summary>
public sealed class PersonalDataTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p3-personal-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    private void Execute(string database, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(root, database)};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void PhoneNumbersResolveToMobileRegionLandlineCityAndForeignCountry()
    {
        Execute("prefixes.db", "CREATE TABLE mobile_prefixes(prefix INTEGER, province TEXT, city TEXT); INSERT INTO mobile_prefixes VALUES (1381234, 'P', 'C');");
        var service = new PhoneNumberAttributionService(Path.Combine(root, "prefixes.db"));

        var mobile = service.Resolve("+86 (138) 1234-5678");
        var landline = service.Resolve("010-12345678");
        var foreign = service.Resolve("+44 20 7946 0000");

        Assert.Equal((PhoneNumberKind.ChinaMobile, "13812345678", "P C"), (mobile.Kind, mobile.NormalizedDigits, mobile.ProvinceOrCity));
        Assert.Equal((PhoneNumberKind.ChinaLandline, "010"), (landline.Kind, landline.AreaCode));
        Assert.Equal((PhoneNumberKind.InternationalGeographic, "+44"), (foreign.Kind, foreign.AreaCode));
        Assert.Equal((PhoneNumberKind.ChinaMobile, PhoneNumberKind.ChinaMobile), (service.Resolve("8613812345678").Kind, service.Resolve("008613812345678").Kind));
        Assert.False(service.Resolve("138x1234").IsResolved);
    }

    [Fact]
    public async Task PhotoDataResidualsKeepUnknownImagesWithAValidHeaderOnly()
    {
        const string folder = "Documents/Photo Data/MacOS/Media/";
        Execute("Manifest.db", "CREATE TABLE Files(fileID TEXT, domain TEXT, relativePath TEXT);"
            + $"INSERT INTO Files VALUES ('aa01', 'AppDomain-com.tencent.xin', '{folder}IMG_0001.jpg'), ('bb02', 'AppDomain-com.tencent.xin', '{folder}IMG_0002.jpg'), ('cc03', 'AppDomain-com.tencent.xin', '{folder}IMG_0003.jpg');");
        foreach (var (id, header) in new[] { ("aa01", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }), ("bb02", [0xFF, 0xD8, 0xFF, 0xE0]), ("cc03", [0, 0, 0, 0]) })
        {
            Directory.CreateDirectory(Path.Combine(root, id[..2]));
            File.WriteAllBytes(Path.Combine(root, id[..2], id), [.. header, .. new byte[100]]);
        }

        var residuals = await IosPhotoDataResidualMiner.MineAsync(root, new HashSet<string> { "IMG_0002" });

        var residual = Assert.Single(residuals);
        Assert.Equal(("aa01", "IMG_0001", "MediaHistory", 104L), (residual.FileId, residual.AssetToken, residual.ResidualKind, residual.FileSize));
    }
}
