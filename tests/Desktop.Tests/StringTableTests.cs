using Xunit;

namespace Desktop.Tests;

public class StringTableTests
{
    [Fact]
    public void HiddenTablesAnswerWithTheEntryName()
    {
        Assert.Equal("SessionParamName", Resources.Messages.SessionParamName());
        Assert.Equal("key", WeChatDecrypt.Desktop.Services.Interfaces.OfflineStorageText.Resources.Get("key"));
    }
}
