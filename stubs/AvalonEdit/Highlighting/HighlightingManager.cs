// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Highlighting definitions are named objects handed to TextEditor.SyntaxHighlighting; the stand-in
// editor keeps them but does not colour text. HighlightingManager looks them up by name and knows a
// plain built-in "SQL" entry.

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}

/// <summary>Finds highlighting definitions by name (used when one definition refers to another).</summary>
public interface IHighlightingDefinitionReferenceResolver
{
#nullable disable annotations
    IHighlightingDefinition GetDefinition(string name);
#nullable restore annotations
}

internal sealed class HighlightingDefinition : IHighlightingDefinition
{
    public HighlightingDefinition(string name) => Name = name;

    public string Name { get; }

    public override string ToString() => Name;
}

public class HighlightingManager : IHighlightingDefinitionReferenceResolver
{
    private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);

    private HighlightingManager()
    {
        RegisterHighlighting(new HighlightingDefinition("SQL"));
    }

    public static HighlightingManager Instance { get; } = new();

    /// <summary>The definition registered under <paramref name="name"/>, or null (not null-annotated, as callers expect).</summary>
#nullable disable annotations
    public IHighlightingDefinition GetDefinition(string name)
    {
        lock (_byName)
            return _byName.TryGetValue(name, out var definition) ? definition : null;
    }
#nullable restore annotations

    private void RegisterHighlighting(IHighlightingDefinition definition)
    {
        lock (_byName)
            _byName[definition.Name] = definition;
    }
}
