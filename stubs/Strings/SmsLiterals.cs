// Stand-in for the program's hidden string table Localization.SmsLiterals: every member returns its own name.
namespace Localization;

public static class SmsLiterals
{
    public static string DefaultSourceDatabasePath() => nameof(DefaultSourceDatabasePath);
    public static string EmoticonDatabasePath() => nameof(EmoticonDatabasePath);
    public static string EmoticonDatabaseRole() => nameof(EmoticonDatabaseRole);
    public static string NotAssessedStatus() => nameof(NotAssessedStatus);
    public static string PackageTableName() => nameof(PackageTableName);
    public static string StoreItemTableName() => nameof(StoreItemTableName);
    public static string TimelineDatabaseRole() => nameof(TimelineDatabaseRole);
}
