/*
 * Returns the list of tutorial steps for a feature given by its string id.
 */
using System.Collections.Generic;

namespace MelraFen.UI.Tutorial;

public interface ITutorialProvider
{
    IReadOnlyList<TutorialStep> GetSteps(string featureId);
}
