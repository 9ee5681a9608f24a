using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report.Picker;

/// <summary>
/// What one object search round produced: its status, the search result, any failure,
/// and <see cref="UnplacedHits"/>, the number of hits the report could not place.
/// </summary>
public sealed record PickerSearchOutcome(
    PickerSearchStatus Status,
    ObjectSearchResult? Result,
    DbFailure? Failure,
    int UnplacedHits);
