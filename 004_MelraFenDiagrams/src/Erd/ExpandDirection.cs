/*
 * Declares the ERD expansion directions, three notice severity levels and the fixed string codes
 * that identify individual notices.
 */
namespace MelraFen.Diagrams.Erd;

public enum ErdExpandDirection
{
    Outgoing,
    Incoming,
    Both
}

/// <summary>
/// Values run Info 0, Warn 1, Blocked 2, so a level that is never set reads as Info.
/// </summary>
public enum ErdNoticeLevel
{
    Info,
    Warn,
    Blocked
}

/// <summary>
/// Every code is "ERD_" followed by its member name in upper snake case, for example FkSqlError
/// gives ERD_FK_SQL_ERROR, and all twenty are distinct, so a code maps back to one member. As const
/// fields, the values are copied into referencing assemblies at compile time, so changing one means
/// rebuilding those assemblies.
/// </summary>
public static class ErdNoticeCodes
{
    public const string FkNotPermitted        = "ERD_FK_NOT_PERMITTED";
    public const string FkNotSupported        = "ERD_FK_NOT_SUPPORTED";
    public const string FkNotImplemented      = "ERD_FK_NOT_IMPLEMENTED";
    public const string FkSqlError            = "ERD_FK_SQL_ERROR";
    public const string FkNone                = "ERD_FK_NONE";
    public const string ColumnsNotRead        = "ERD_COLUMNS_NOT_READ";
    public const string Truncated             = "ERD_TRUNCATED";
    public const string CardinalityUnknown    = "ERD_CARDINALITY_UNKNOWN";
    public const string SeedsOverLimit        = "ERD_SEEDS_OVER_LIMIT";
    public const string SeedNoOwner           = "ERD_SEED_NO_OWNER";

    public const string Orphans               = "ERD_ORPHANS";
    public const string HiddenOutbound        = "ERD_HIDDEN_OUTBOUND";
    public const string ConstraintBasedOnly   = "ERD_CONSTRAINT_BASED_ONLY";

    public const string FkSchemasRead         = "ERD_FK_SCHEMAS_READ";
    public const string CommentsNotRead       = "ERD_COMMENTS_NOT_READ";
    public const string ErwinBlocked          = "ERD_ERWIN_BLOCKED";
    public const string ErwinCharsReplaced    = "ERD_ERWIN_CHARS_REPLACED";
    public const string ErwinUtf8             = "ERD_ERWIN_UTF8";

    public const string DetailsNotRead        = "ERD_DETAILS_NOT_READ";
    public const string ErwinLeftOut          = "ERD_ERWIN_LEFT_OUT";
}
