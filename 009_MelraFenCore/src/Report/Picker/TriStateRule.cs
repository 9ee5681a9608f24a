/*
 * Gives false when nothing is checked, true when all known items are checked, otherwise null; a
 * press yields true unless the shown state was already true.
 */
namespace MelraFen.Core.Report.Picker;

public static class TriStateRule
{
    public static bool? Display(int checkedCount, int knownTotal, bool allKnown)
    {
        if (checkedCount <= 0) return false;
        return allKnown && checkedCount >= knownTotal ? true : null;
    }

    public static bool NextOnPress(bool? shown) => shown != true;
}
