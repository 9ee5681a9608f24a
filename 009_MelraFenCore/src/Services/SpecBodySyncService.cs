/*
 * Records describing a package spec and body, where each SpecItem gives a declared item's spec
 * line and a nullable body line.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public record SpecItem(
    string  Name,
    string  ItemType,
    int     SpecLine,
    int?    BodyLine,
    string  Signature);

public record SpecBodyPair(
    string                  Owner,
    string                  PackageName,
    string                  SpecSource,
    string                    BodySource,
    IReadOnlyList<SpecItem>   Items);
