/*
 * Six candidate grades: None first, then Strong, Good, Moderate, Marginal, Worse.
 */
namespace MelraFen.UI.ViewModels;

public enum CandidateGrade
{
    None,
    Strong,
    Good,
    Moderate,
    Marginal,
    Worse
}
