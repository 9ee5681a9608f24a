/*
 * Holds a SQL template plus key and fallback strings for its category and name, both passed to L.T
 * on every read.
 */
using MelraFen.UI.Themes;

namespace MelraFen.UI.Data;

public record SqlTemplateItem(string CategoryKey, string CategoryFallback, string NameKey, string NameFallback, string Sql)
{
    public string Category => L.T(CategoryKey, CategoryFallback);
    public string Name => L.T(NameKey, NameFallback);
}
