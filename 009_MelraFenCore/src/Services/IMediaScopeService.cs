/*
 * Lists BlobRecord rows of a table by key and BLOB column, and fetches one BLOB's bytes by key
 * value. It also synchronously inspects byte data to return a MIME type string.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IMediaScopeService
{
    Task<IReadOnlyList<BlobRecord>> GetBlobListAsync(string owner, string table, string pkCol, string blobCol,
        IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// pkVal is typed as object, so the key value may be of any type.
    /// </summary>
    Task<byte[]> GetBlobAsync(string owner, string table, string pkCol, object pkVal, string blobCol,
        IOracleSession session, CancellationToken ct = default);

    string DetectMimeType(byte[] data);
}
