using System;
using System.Collections.Generic;

namespace MelraFen.Diagrams
{
    /// <summary>
    /// A node of a diagram — produced by the diagram project itself, deliberately not a
    /// Core type. The exporters read this model only; they never see PL/SQL ASTs, CFGs or
    /// parser statements.
    /// </summary>
    public class DiagramNode
    {
        /// <summary>
        /// Both default to the empty string, so a new node never holds null for its id or label.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;

        /// <summary>One of the stable strings in DiagramNodeTypes.</summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Optional: null leaves the colour to the exporter; null coordinates leave placement to
        /// the layout.
        /// </summary>
        public string? Color { get; set; }
        public int? X { get; set; }
        public int? Y { get; set; }

        /// <summary>Free-form detail — signature, statement, table, member name. Never required.</summary>
        public Dictionary<string, object?> Meta { get; set; } = new();
    }

    public class DiagramEdge
    {
        /// <summary>
        /// Source and Target hold node Ids; nothing here checks that a node with that Id exists.
        /// </summary>
        public string Source { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }

    /// <summary>
    /// The model the exporters read: a title, the nodes and the edges between them.
    /// </summary>
    public class DiagramGraph
    {
        public string Title { get; set; } = string.Empty;
        public List<DiagramNode> Nodes { get; set; } = new();
        public List<DiagramEdge> Edges { get; set; } = new();
    }
}
