/*
 * Holds one tool declaration for the catalog and BundledToolLocator, copying its list arguments
 * into read-only arrays at construction.
 */
namespace WeChatDecrypt.Recovery.Core.Packaging;

/// <summary>A statically declared external tool and its required redistribution notices.</summary>
public sealed record BundledToolDescriptor
{
    public BundledToolDescriptor(
        string id,
        string purpose,
        string executableName,
        bool requiredInBasePackage,
        string environmentVariable,
        IEnumerable<string> licenses,
        IEnumerable<string>? companionExecutables = null,
        IEnumerable<string>? recommendedCompanionFiles = null)
    {
        Id = id;
        Purpose = purpose;
        ExecutableName = executableName;
        RequiredInBasePackage = requiredInBasePackage;
        EnvironmentVariable = environmentVariable;
        // The lists are copied, so later changes to the caller's sequences are not seen. A null
        // licenses argument throws, while null companion lists become empty.
        LicenseFileNames = Array.AsReadOnly(licenses.ToArray());
        CompanionExecutables =
            Array.AsReadOnly((companionExecutables ?? Array.Empty<string>()).ToArray());
        RecommendedCompanionFiles =
            Array.AsReadOnly((recommendedCompanionFiles ?? Array.Empty<string>()).ToArray());
    }

    /// <summary>
    /// Id and ExecutableName can be replaced through init or a with-expression, which is why Locate
    /// revalidates them.
    /// </summary>
    public string Id { get; init; }

    public string Purpose { get; }

    public string ExecutableName { get; init; }

    public bool RequiredInBasePackage { get; }

    public string EnvironmentVariable { get; }

    public IReadOnlyList<string> LicenseFileNames { get; }

    public IReadOnlyList<string> CompanionExecutables { get; }

    public IReadOnlyList<string> RecommendedCompanionFiles { get; }

    public bool OptionalCapabilityTool => !RequiredInBasePackage;
}
