using System;

namespace MelraFen.Abstractions;

/// <summary>
/// Translates DB implementer-specific exceptions into <see cref="DbError"/>.
/// </summary>
/// <remarks>
/// Obtain an instance from <see cref="IDbProvider.CreateErrorTranslator"/>.
/// </remarks>
public interface IErrorTranslator
{
    /// <summary>Converts an exception into its corresponding <see cref="DbError"/>.</summary>
    /// <param name="exception">Original exception.</param>
    DbError Translate(Exception? exception);

    /// <summary>
    /// Creates a <see cref="DbError"/> from an implementer-specific error code (Oracle ORA code,
    /// MySQL integer code, etc.) and raw message string.
    /// </summary>
    /// <param name="errorCode">Implementer-specific error code, or null.</param>
    /// <param name="rawMessage">Original error message string.</param>
    DbError Translate(Nullable<int> errorCode, string rawMessage);
}
