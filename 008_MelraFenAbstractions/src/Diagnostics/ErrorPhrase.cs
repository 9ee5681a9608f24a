namespace MelraFen.Abstractions.Diagnostics;

/// <summary>
/// Fixed presentation copy in the view's language for a class of DB error.
/// </summary>
/// <param name="VendorCode">
/// The vendor error code of the source message.
/// </param>
/// <param name="Icon">Icon key.</param>
/// <param name="Title">Class title.</param>
/// <param name="Description">What kind of condition this is.</param>
/// <param name="Suggestion">Next action.</param>
public sealed record ErrorPhrase(
    string VendorCode,
    string Icon,
    string Title,
    string Description,
    string Suggestion);
