namespace Desktop.Tests.P2;

/// <summary>A temporary folder a test works in, deleted afterwards.</summary>
internal sealed class P2TestFolder : IDisposable
{
    public P2TestFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "p2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
