/*
 * Where a segment size came from: unavailable, DBA segments, or user segments.
 */
namespace MelraFen.UI.Services;

public enum SegmentSizeSource
{
    Unavailable,
    DbaSegments,
    UserSegments
}
