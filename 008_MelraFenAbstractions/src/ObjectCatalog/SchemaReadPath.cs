namespace MelraFen.Abstractions.ObjectCatalog;

/// <summary>The source path a schema-list read used.</summary>
public enum SchemaReadPath
{
    /// <summary>
    /// Zero value, so a result that never set its path reads as Unknown.
    /// </summary>
    Unknown,

    /// <summary>The modern read path.</summary>
    Modern,

    /// <summary>The legacy read path.</summary>
    Legacy,
}
