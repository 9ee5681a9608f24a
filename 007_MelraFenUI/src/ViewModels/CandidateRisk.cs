/*
 * Three risk levels for a candidate: safe, semantic or experimental.
 */
namespace MelraFen.UI.ViewModels;

public enum CandidateRisk
{
    Safe,
    Semantic,
    Experimental
}
