/*
 * Holds the thirteen settings for one Android import in a mutable class that behaves like a
 * record. The public constructor fills every field, paired Get and Set methods read and change
 * them, and Clone copies them through a private copy constructor. Equality, hashing, ToString and
 * Deconstruct all read the same thirteen fields, and Equals and GetHashCode also fold in a fixed
 * type contract. Two instances with equal field values compare equal, hash alike and print alike,
 * but changing a field through a setter changes all three.
 */
using System.Text;
using WeChatDecrypt.Desktop.Services;
using WeChatDecrypt.Recovery.Core.Models;

namespace ComInterop;

/// <summary>
/// Value-equal settings for one Android import.
/// </summary>
internal sealed class AndroidImportRequest : IEquatable<AndroidImportRequest>
{
    /// <summary>
    /// Every field below must also appear in the copy constructor, Deconstruct, PrintMembers,
    /// GetHashCode and Equals; a field left out of any one of them is silently ignored by copying,
    /// printing or equality.
    /// </summary>
    private bool _includeMessages;
    private string _outputDirectory;
    private AndroidWechatBackupPrepareResult _prepareResult;
    private ResultKind _selection;
    private bool _includeAvatars;
    private bool _includeFiles;
    private bool _includeDatabases;
    private bool _includeCache;
    private WeChatAccountInfo _account;
    private int _retryCount;
    private int _timeoutSeconds;
    private bool _overwriteExisting;
    private bool _dryRun;

    /// <summary>
    /// Stores each argument as given with no checks, so a null directory, prepare result or account
    /// and negative retry or timeout values are all kept.
    /// </summary>
    public AndroidImportRequest(
        bool includeMessages,
        string outputDirectory,
        AndroidWechatBackupPrepareResult prepareResult,
        ResultKind selection,
        bool includeAvatars,
        bool includeFiles,
        bool includeDatabases,
        bool includeCache,
        WeChatAccountInfo account,
        int retryCount,
        int timeoutSeconds,
        bool overwriteExisting,
        bool dryRun)
    {
        _includeMessages = includeMessages;
        _outputDirectory = outputDirectory;
        _prepareResult = prepareResult;
        _selection = selection;
        _includeAvatars = includeAvatars;
        _includeFiles = includeFiles;
        _includeDatabases = includeDatabases;
        _includeCache = includeCache;
        _account = account;
        _retryCount = retryCount;
        _timeoutSeconds = timeoutSeconds;
        _overwriteExisting = overwriteExisting;
        _dryRun = dryRun;
    }

    /// <summary>
    /// Copies each field by plain assignment and makes no deep copy of the values the fields hold.
    /// </summary>
    private AndroidImportRequest(AndroidImportRequest original)
    {
        _includeMessages = original._includeMessages;
        _outputDirectory = original._outputDirectory;
        _prepareResult = original._prepareResult;
        _selection = original._selection;
        _includeAvatars = original._includeAvatars;
        _includeFiles = original._includeFiles;
        _includeDatabases = original._includeDatabases;
        _includeCache = original._includeCache;
        _account = original._account;
        _retryCount = original._retryCount;
        _timeoutSeconds = original._timeoutSeconds;
        _overwriteExisting = original._overwriteExisting;
        _dryRun = original._dryRun;
    }

    /// <summary>
    /// Always typeof(AndroidImportRequest). Because the class is sealed, Equals finds the same
    /// contract on both sides, and GetHashCode seeds the hash with it.
    /// </summary>
    private Type EqualityContract => typeof(AndroidImportRequest);

    /// <summary>
    /// Setters change the instance in place. An instance stored as a dictionary key or in a hash
    /// set must not be changed afterward, since its hash code follows the fields.
    /// </summary>
    public bool GetIncludeMessages() => _includeMessages;
    public void SetIncludeMessages(bool value) => _includeMessages = value;

    public string GetOutputDirectory() => _outputDirectory;
    public void SetOutputDirectory(string value) => _outputDirectory = value;

    public AndroidWechatBackupPrepareResult GetPrepareResult() => _prepareResult;
    public void SetPrepareResult(AndroidWechatBackupPrepareResult value) => _prepareResult = value;

    public ResultKind GetSelection() => _selection;
    public void SetSelection(ResultKind value) => _selection = value;

    public bool GetIncludeAvatars() => _includeAvatars;
    public void SetIncludeAvatars(bool value) => _includeAvatars = value;

    public bool GetIncludeFiles() => _includeFiles;
    public void SetIncludeFiles(bool value) => _includeFiles = value;

    public bool GetIncludeDatabases() => _includeDatabases;
    public void SetIncludeDatabases(bool value) => _includeDatabases = value;

    public bool GetIncludeCache() => _includeCache;
    public void SetIncludeCache(bool value) => _includeCache = value;

    public WeChatAccountInfo GetAccount() => _account;
    public void SetAccount(WeChatAccountInfo value) => _account = value;

    public int GetRetryCount() => _retryCount;
    public void SetRetryCount(int value) => _retryCount = value;

    public int GetTimeoutSeconds() => _timeoutSeconds;
    public void SetTimeoutSeconds(int value) => _timeoutSeconds = value;

    public bool GetOverwriteExisting() => _overwriteExisting;
    public void SetOverwriteExisting(bool value) => _overwriteExisting = value;

    public bool GetDryRun() => _dryRun;
    public void SetDryRun(bool value) => _dryRun = value;

    /// <summary>
    /// Returns a separate instance with equal fields, so setters on the clone leave this one
    /// unchanged, and Equals between the two is true until one of them is changed.
    /// </summary>
    public AndroidImportRequest Clone() => new(this);

    /// <summary>
    /// Lets a caller unpack all thirteen values in one positional deconstruction, in the same order
    /// as the public constructor's parameters.
    /// </summary>
    public void Deconstruct(
        out bool includeMessages,
        out string outputDirectory,
        out AndroidWechatBackupPrepareResult prepareResult,
        out ResultKind selection,
        out bool includeAvatars,
        out bool includeFiles,
        out bool includeDatabases,
        out bool includeCache,
        out WeChatAccountInfo account,
        out int retryCount,
        out int timeoutSeconds,
        out bool overwriteExisting,
        out bool dryRun)
    {
        includeMessages = GetIncludeMessages();
        outputDirectory = GetOutputDirectory();
        prepareResult = GetPrepareResult();
        selection = GetSelection();
        includeAvatars = GetIncludeAvatars();
        includeFiles = GetIncludeFiles();
        includeDatabases = GetIncludeDatabases();
        includeCache = GetIncludeCache();
        account = GetAccount();
        retryCount = GetRetryCount();
        timeoutSeconds = GetTimeoutSeconds();
        overwriteExisting = GetOverwriteExisting();
        dryRun = GetDryRun();
    }

    /// <summary>
    /// Produces text such as AndroidImportRequest { IncludeMessages = True, ... DryRun = False },
    /// with a space before the closing brace because PrintMembers always returns true.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(AndroidImportRequest));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, which
        // stops deep recursion if a member's ToString leads back into printing.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("IncludeMessages = ").Append(GetIncludeMessages().ToString());
        // Appended as object so the member's own ToString text is used; a null value appends
        // nothing, which leaves "OutputDirectory = " directly before the next comma.
        builder.Append(", OutputDirectory = ").Append((object?)GetOutputDirectory());
        builder.Append(", PrepareResult = ").Append((object?)GetPrepareResult());
        builder.Append(", Selection = ").Append(GetSelection().ToString());
        builder.Append(", IncludeAvatars = ").Append(GetIncludeAvatars().ToString());
        builder.Append(", IncludeFiles = ").Append(GetIncludeFiles().ToString());
        builder.Append(", IncludeDatabases = ").Append(GetIncludeDatabases().ToString());
        builder.Append(", IncludeCache = ").Append(GetIncludeCache().ToString());
        builder.Append(", Account = ").Append((object?)GetAccount());
        builder.Append(", RetryCount = ").Append(GetRetryCount().ToString());
        builder.Append(", TimeoutSeconds = ").Append(GetTimeoutSeconds().ToString());
        builder.Append(", OverwriteExisting = ").Append(GetOverwriteExisting().ToString());
        builder.Append(", DryRun = ").Append(GetDryRun().ToString());
        return true;
    }

    public static bool operator !=(AndroidImportRequest? left, AndroidImportRequest? right) => !(left == right);

    /// <summary>
    /// Both null, or the same instance, gives true. A null left with a non-null right gives false.
    /// Otherwise Equals decides, and it also returns false for a null right.
    /// </summary>
    public static bool operator ==(AndroidImportRequest? left, AndroidImportRequest? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by this constant and adds the next field's hash,
        // so field order matters. For example, a seed of 1 and IncludeMessages true (hash 1) gives
        // 1 * -1521134295 + 1 = -1521134294, and later steps wrap around on overflow under the
        // default unchecked arithmetic.
        const int multiplier = -1521134295;
        int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_includeMessages);
        // The null-forgiving operator only silences a nullable warning; the default comparer
        // returns 0 for a null reference instead of throwing.
        hash = hash * multiplier + EqualityComparer<string>.Default.GetHashCode(_outputDirectory!);
        hash = hash * multiplier + EqualityComparer<AndroidWechatBackupPrepareResult>.Default.GetHashCode(_prepareResult!);
        hash = hash * multiplier + EqualityComparer<ResultKind>.Default.GetHashCode(_selection);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_includeAvatars);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_includeFiles);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_includeDatabases);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_includeCache);
        hash = hash * multiplier + EqualityComparer<WeChatAccountInfo>.Default.GetHashCode(_account!);
        hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(_retryCount);
        hash = hash * multiplier + EqualityComparer<int>.Default.GetHashCode(_timeoutSeconds);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_overwriteExisting);
        hash = hash * multiplier + EqualityComparer<bool>.Default.GetHashCode(_dryRun);
        return hash;
    }

    /// <summary>
    /// An argument of any other type becomes null through as, so the typed Equals returns false for
    /// it.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as AndroidImportRequest);

    public bool Equals(AndroidImportRequest? other)
    {
        // The same-instance shortcut skips the field-by-field comparison.
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Compares the contract and then each field in declaration order, stopping at the first
        // mismatch. The output directory uses the default string comparer, which is ordinal and
        // case-sensitive, so paths that differ only in letter case count as unequal.
        return other is not null &&
               EqualityContract == other.EqualityContract &&
               EqualityComparer<bool>.Default.Equals(_includeMessages, other._includeMessages) &&
               EqualityComparer<string>.Default.Equals(_outputDirectory, other._outputDirectory) &&
               EqualityComparer<AndroidWechatBackupPrepareResult>.Default.Equals(_prepareResult, other._prepareResult) &&
               EqualityComparer<ResultKind>.Default.Equals(_selection, other._selection) &&
               EqualityComparer<bool>.Default.Equals(_includeAvatars, other._includeAvatars) &&
               EqualityComparer<bool>.Default.Equals(_includeFiles, other._includeFiles) &&
               EqualityComparer<bool>.Default.Equals(_includeDatabases, other._includeDatabases) &&
               EqualityComparer<bool>.Default.Equals(_includeCache, other._includeCache) &&
               EqualityComparer<WeChatAccountInfo>.Default.Equals(_account, other._account) &&
               EqualityComparer<int>.Default.Equals(_retryCount, other._retryCount) &&
               EqualityComparer<int>.Default.Equals(_timeoutSeconds, other._timeoutSeconds) &&
               EqualityComparer<bool>.Default.Equals(_overwriteExisting, other._overwriteExisting) &&
               EqualityComparer<bool>.Default.Equals(_dryRun, other._dryRun);
    }
}
