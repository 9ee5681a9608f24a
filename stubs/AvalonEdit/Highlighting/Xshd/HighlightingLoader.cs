// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Reads an .xshd highlighting file far enough to check it is a SyntaxDefinition and take its name.

using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    /// <summary>
    /// Loads the definition in <paramref name="reader"/>. Throws <see cref="XmlException"/> when the XML is malformed
    /// or its root is not a SyntaxDefinition element.
    /// </summary>
    public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver? resolver)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var root = XDocument.Load(reader).Root;
        if (root == null || root.Name.LocalName != "SyntaxDefinition")
            throw new XmlException("The highlighting file has no SyntaxDefinition root element.");
        var name = (string?)root.Attribute("name");
        return new HighlightingDefinition(string.IsNullOrEmpty(name) ? "Unnamed" : name);
    }
}
