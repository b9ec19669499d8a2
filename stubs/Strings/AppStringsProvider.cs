// Stand-in for the program's hidden keyed text lookup MediaResolving.AppStringsProvider and its hidden fallback
// texts StringFallbacks: no text table is shipped, so a lookup returns its fallback, which is its own name.
namespace MediaResolving;

/// <summary>
/// Keyed text lookup. No text table is shipped, so every lookup returns its fallback.
/// </summary>
internal static class AppStringsProvider
{
    internal static string LookupOrFallback(string key, string fallback) => fallback;
}

internal static class StringKeys
{
    internal const string MessageMaterializerRootDirectoryNotFound = nameof(MessageMaterializerRootDirectoryNotFound);
    internal const string MessageMaterializerRootOpenFailed = nameof(MessageMaterializerRootOpenFailed);
}

/// <summary>
/// The fallback texts are hidden in this build: each stands as its own name.
/// </summary>
internal static class StringFallbacks
{
    internal const string MessageMaterializerRootDirectoryNotFound = nameof(MessageMaterializerRootDirectoryNotFound);
    internal const string MessageMaterializerRootOpenFailed = nameof(MessageMaterializerRootOpenFailed);
}
