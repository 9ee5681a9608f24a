using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelraFen.Diagrams.Export;

/// <summary>
/// Exports a <see cref="DiagramGraph"/> to PlantUML component-diagram source.
///
/// Questo è il cuore della Fase 6: qui si definisce il VISUAL del diagramma.
/// PlantUML renderizza in SVG con un layout automatico professionale (grafi ortogonali,
/// nodi con forme distinte, colori e stereotipi). Niente force-directed casuale,
/// niente "nuvola di nodi" — PlantUML calcola il layout lui.
///
/// Fase 7: nodi colorati per segnalazioni, note laterali con dettagli chiave/FK,
/// opzioni tema, layout orientation.
/// </summary>
public class PlantUmlExporter
{
    private const string OnlineBaseUrl = "https://www.plantuml.com/plantuml/svg/~h";

    /// <summary>
    /// Converte un <see cref="DiagramGraph"/> in testo PlantUML.
    ///
    /// Struttura generata:
    ///   @startuml
    ///   title <titolo>
    ///   left to right direction      (se UseHierarchicalLayout e Direction=LeftToRight)
    ///   skinparam ...                (tema chiaro o scuro)
    ///   package "NOME" { ... }       (cluster per package, se presenti)
    ///   rectangle "LABEL" as ID  (per procedure/function/package/trigger)
    ///   database   "LABEL" as ID  (per tabelle)
    ///   ID --> ID                 (archi)
    ///   note bottom of ID : ...   (colonne chiave/FK)
    ///   legend bottom ... endlegend (se LegendLines presenti)
    ///   @enduml
    /// </summary>
    public string Export(DiagramGraph graph)
    {
        return Export(graph, PlantUmlOptions.Legacy);
    }

    public string Export(DiagramGraph graph, PlantUmlOptions options)
    {
        return ExportWithLayout(graph, options).Source;
    }

    /// <summary>
    /// Fase 14: come <see cref="Export(DiagramGraph,PlantUmlOptions)"/>, ma restituisce
    /// anche i dati del layout (cluster, crossing min). Il sorgente è identico.
    /// </summary>
    public PlantUmlExportResult ExportWithLayout(DiagramGraph graph, PlantUmlOptions options)
    {
        // A null graph is treated as an empty one, so the output is still a valid, empty diagram.
        if (graph is null) { graph = new DiagramGraph(); }
        // A null options value falls back to Legacy, which is the same as calling the one-argument
        // overload.
        if (options is null) { options = PlantUmlOptions.Legacy; }

        // Fase 14: layout engine — ranking/cycle/crossing/clusters per package.
        // Soglie disattivate (Default/Legacy) NON attivano il layout: byte-identico.
        PlantUmlLayoutResult layout =
            options.UseHierarchicalLayout || options.MinimizeCrossings || options.ClusterThreshold > 0
                ? PlantUmlLayout.Compute(graph, options.ClusterThreshold)
                : null;

        // If several nodes share an Id, the first one wins for every lookup by Id. Later
        // duplicates are still emitted wherever graph.Nodes is walked directly.
        var nodeById = graph.Nodes.GroupBy(n => n.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Ordine nodi: barycenter (MinimizeCrossings) o DiagramBuilder (default).
        List<DiagramNode> nodeOrder = options.MinimizeCrossings && layout is not null
            ? layout.NodeOrder
                .Where(nodeById.ContainsKey)
                .Select(id => nodeById[id])
                .Concat(graph.Nodes.Where(n =>
                    !layout.NodeOrder.Contains(n.Id, StringComparer.Ordinal)))
                .ToList()
            : graph.Nodes.ToList();

        var sb = new StringBuilder();
        sb.AppendLine("@startuml");
        sb.AppendLine(
            $"title {EscapeLabel(options.TitleOverride ?? graph.Title)}");
        sb.AppendLine();

        // The direction line is written only for hierarchical layout, and it must precede the node
        // declarations.
        if (options.UseHierarchicalLayout)
        {
            sb.AppendLine(options.Direction == PlantUmlDirection.LeftToRight
                ? "left to right direction"
                : "top to bottom direction");
            sb.AppendLine();
        }

        AppendSkinParams(sb, options);

        // Fase 7: raccolta note laterali (chiave e FK)
        // Chiave: nodeId → lista di righe da aggiungere alla nota
        var sideNotes = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Fase 14: slot per cluster (package Oracle) — NodeId → ClusterName
        var clusterOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var clusters = layout?.Clusters ?? Array.Empty<PlantUmlCluster>();
        foreach (PlantUmlCluster c in clusters)
        {
            foreach (string nid in c.NodeIds)
            {
                // If a node Id appears in more than one cluster, the last cluster wins here. It is
                // still declared inside every package block that lists it.
                clusterOf[nid] = c.Name;
            }
        }

        // Package blocks are used only when the layout produced clusters. Otherwise every node is
        // declared at top level.
        if (clusters.Count > 0)
        {
            // Package PlantUML: rettangolo colorato che raggruppa i nodi del package Oracle
            foreach (PlantUmlCluster c in clusters)
            {
                sb.AppendLine($"package \"{EscapeLabel(c.Name)}\" {{");
                // Inside a package, nodes follow the cluster's NodeIds order, not nodeOrder. Ids
                // with no matching node are skipped silently.
                foreach (string nid in c.NodeIds)
                {
                    if (nodeById.TryGetValue(nid, out DiagramNode? node))
                    {
                        AppendNode(sb, node, options, sideNotes, indent: "  ");
                    }
                }
                sb.AppendLine("}");
            }

            // Nodi senza cluster: global node
            foreach (DiagramNode node in nodeOrder.Where(n => !clusterOf.ContainsKey(n.Id)))
            {
                AppendNode(sb, node, options, sideNotes, indent: string.Empty);
            }
        }
        else
        {
            // Fase 12/14: nodi in ordine dal builder (default) o barycenter (MinimizeCrossings)
            foreach (DiagramNode node in nodeOrder)
            {
                AppendNode(sb, node, options, sideNotes, indent: string.Empty);
            }
        }

        sb.AppendLine();

        // Archi reali dal grafo
        int cycleCount = 0;
        int bundledCount = 0; // Fase 14
        // Without a layout this is empty, so no edge is ever drawn as a cycle.
        IReadOnlyCollection<(string, string)> cycleEdges = layout?.CycleEdges ?? Array.Empty<(string, string)>();

        // Fase 14: edge bundling — archi tra cluster diversi collassati in archi top-level
        if (options.BundleEdges && clusters.Count > 0)
        {
            // Pair → conteggio delle collassazioni (src_cluster, tgt_cluster)
            var bundleMap = new Dictionary<(string src, string tgt), int>();

            foreach (DiagramEdge edge in graph.Edges)
            {
                string? srcCluster = clusterOf.TryGetValue(edge.Source, out string? sc) ? sc : null;
                string? tgtCluster = clusterOf.TryGetValue(edge.Target, out string? tc) ? tc : null;

                // Edge cross-cluster (entrambi gli estremi in cluster, cluster diversi)
                if (srcCluster is not null && tgtCluster is not null && srcCluster != tgtCluster)
                {
                    var pair = (srcCluster, tgtCluster);
                    // This counts edges per ordered cluster pair, so A→B and B→A stay separate
                    // entries.
                    bundleMap[pair] = bundleMap.TryGetValue(pair, out int existing) ? existing + 1 : 1;
                    bundledCount++;
                    continue;
                }

                AppendEdge(sb, edge, cycleEdges, ref cycleCount);
            }

            // Emetti gli edge bundled come arco top-level tra cluster
            foreach (var kvp in bundleMap.OrderBy(k => k.Key.src, StringComparer.Ordinal)
                                         .ThenBy(k => k.Key.tgt, StringComparer.Ordinal))
            {
                var (src, tgt) = kvp.Key;
                int k = kvp.Value;
                // The bundled arrow refers to clusters by their quoted package name. The label
                // carries the count, so three edges from cluster A to cluster B give one bold
                // arrow labelled "×3". Bundled edges are never checked for cycles.
                sb.AppendLine(
                    $"\"{EscapeLabel(src)}\" -[bold]-> \"{EscapeLabel(tgt)}\" : ×{k}");
            }
        }
        else
        {
            foreach (DiagramEdge edge in graph.Edges)
            {
                AppendEdge(sb, edge, cycleEdges, ref cycleCount);
            }
        }

        // Fase 7: note laterali (chiave PK, FK outgoing) — dopo gli archi
        if (sideNotes.Count > 0)
        {
            // Notes are written after all edges, keyed by sanitized Id, in the order the nodes
            // first received a note.
            sb.AppendLine();
            foreach (var kvp in sideNotes)
            {
                string nodeId = kvp.Key;
                var lines = kvp.Value;
                // nodeId is already sanitized, and each line was escaped in AddNote. Lines are
                // joined with a literal backslash-n, which PlantUML reads as a line break inside
                // the one-line note.
                sb.AppendLine($"note bottom of {nodeId} : {string.Join("\\n", lines)}");
            }
        }

        // Legenda colori: nota bottom custom in fondo.
        // Le linee vengono escapate con EscapeLabel.
        if (options.LegendLines.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("legend bottom");
            foreach (string legendLine in options.LegendLines)
            {
                sb.AppendLine(EscapeLabel(legendLine));
            }
            sb.AppendLine("endlegend");
        }

        sb.AppendLine();
        sb.AppendLine("@enduml");

        return new PlantUmlExportResult
        {
            Source = sb.ToString(),
            NodeCount = graph.Nodes.Count,
            EdgeCount = graph.Edges.Count,
            ClusterCount = clusters.Count,
            ClusteredNodeCount = clusters.Sum(c => c.NodeIds.Count),
            CycleEdgeCount = cycleCount,
            BundledEdgeCount = bundledCount,
            CrossingsBefore = layout?.CrossingsBefore ?? 0,
            CrossingsAfter = layout?.CrossingsAfter ?? 0,
        };
    }

    /// <summary>
    /// Fase 7: parametri comuni interpretati come skin PlantUML
    /// (tema chiaro o scuro).
    /// </summary>
    private static void AppendSkinParams(StringBuilder sb, PlantUmlOptions o)
    {
        if (o.DarkTheme)
        {
            // Both themes set the same keys, so switching theme changes only colours and not the
            // layout.
            sb.AppendLine("skinparam backgroundColor #1E1E2E");
            sb.AppendLine("skinparam defaultFontColor #CDD6F4");
            sb.AppendLine("skinparam arrowColor #89DCEB");
            sb.AppendLine("skinparam rectangleBackgroundColor #2E2E42");
            sb.AppendLine("skinparam rectangleBorderColor #414155");
            sb.AppendLine("skinparam databaseBackgroundColor #2E2E42");
            sb.AppendLine("skinparam databaseBorderColor #414155");
            sb.AppendLine("skinparam noteBorderColor #6C7086");
            sb.AppendLine("skinparam noteBackgroundColor #252535");
        }
        else
        {
            // Light theme (default)
            sb.AppendLine("skinparam backgroundColor #FFFFFF");
            sb.AppendLine("skinparam defaultFontColor #1F2430");
            sb.AppendLine("skinparam arrowColor #3B6EA8");
            sb.AppendLine("skinparam rectangleBackgroundColor #F2F5FA");
            sb.AppendLine("skinparam rectangleBorderColor #B7C0CE");
            sb.AppendLine("skinparam databaseBackgroundColor #EEF4EE");
            sb.AppendLine("skinparam databaseBorderColor #B7C0CE");
            sb.AppendLine("skinparam noteBorderColor #B7C0CE");
            sb.AppendLine("skinparam noteBackgroundColor #FFF8E1");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Emette la dichiarazione PlantUML per un singolo nodo, con colore
    /// proveniente da <see cref="DiagramNode.Color"/>, badge dinamico ⚡
    /// e note laterali per colonne chiave/FK.
    /// Fase 7: il colore del riquadro del nodo viene dal campo Color.
    /// </summary>
    private static void AppendNode(
        StringBuilder sb,
        DiagramNode node,
        PlantUmlOptions o,
        Dictionary<string, List<string>> notes,
        string indent)
    {
        // Non-alphanumeric characters become underscores, so "HR.EMP" gives the alias HR_EMP.
        // Edges are sanitized the same way, so their endpoints match this alias.
        string safeId = SanitizeId(node.Id);
        // PlantUML usa il colore come sfondo del riquadro del nodo
        string color = (node.Color ?? "#CDD6F4").TrimStart('#');

        // Label: nome + stereotipo. Stereotipo esplicita il tipo senza ricorrere alle forme
        // strane che PlantUML sceglie automaticamente per nodi senza forma custom.
        string stereotype = GetStereotype(node.Type);

        // Badge dinamico SQL embedded
        bool isDynamic = node.Meta.TryGetValue("isDynamic", out var dynObj)
            && dynObj?.ToString() == "true";
        string dynamicBadge = isDynamic ? " ⚡" : "";

        // Badge tuning: i nodi con segnalazioni
        // di tuning ricevono il badge 🔴; la label breve, se presente, viene
        // aggiunta allo stereotipo.
        bool hasTuning = o.TuningNodeIds.Contains(node.Id);
        string tuningBadge = hasTuning ? " 🔴" : "";
        // A tuning label is used only when the node is also in TuningNodeIds.
        if (hasTuning && o.TuningLabels.TryGetValue(node.Id, out string? tuningLabel)
            && !string.IsNullOrEmpty(tuningLabel))
        {
            // With tuning label "slow", a procedure's stereotype becomes "Procedure · slow".
            stereotype = stereotype + " · " + tuningLabel;
        }

        // The \\n in the template is emitted as a literal backslash-n, so the stereotype renders
        // on a second line.
        string label =
            $"{EscapeLabel(node.Label)}{dynamicBadge}{tuningBadge}\\n<<{EscapeLabel(stereotype)}>>";

        // Forma del nodo: table-in/table-out/table → database (cilindro: dati);
        // tutto il resto (procedure/function/package/trigger/external) → rectangle
        // (riquadro: codice). Non passiamo mai una stringa generica come [Label]:
        // PlantUML la interpreta come nome di una forma predefinita e in output la
        // mappa a quella forma, producendo le "stranezze" che vediamo ora.
        bool isTable = IsTableNode(node.Type);

        // Fase 7: note laterali per ciascun nodo (chiave + FK) — solo se presenti
        if (node.Meta.TryGetValue("keySummary", out object? ksObj)
            && ksObj is string ks && ks.Length > 0)
        {
            AddNote(notes, safeId, ks);
        }
        if (node.Meta.TryGetValue("fkSummary", out object? fkObj)
            && fkObj is string fk && fk.Length > 0)
        {
            AddNote(notes, safeId, fk);
        }

        sb.AppendLine(isTable
            ? $"{indent}database \"{label}\" as {safeId} #{color}"
            : $"{indent}rectangle \"{label}\" as {safeId} #{color}");
    }

    /// <summary>aggiunge una riga alla nota laterale del nodo (PK/FK).</summary>
    private static void AddNote(Dictionary<string, List<string>> notes, string nodeId, string text)
    {
        // A node's note list is created on first use, and later summaries append to it in call
        // order.
        if (!notes.TryGetValue(nodeId, out List<string>? row))
        {
            notes[nodeId] = row = new List<string>();
        }
        row.Add(EscapeLabel(text));
    }

    /// <summary>
    /// Fase 14: emette un edge. Gli edge ciclanti (rilevati dall'algoritmo)
    /// vengono tracciati in rosso tratteggiato; il layout resta funzionale.
    /// </summary>
    private static void AppendEdge(
        StringBuilder sb,
        DiagramEdge edge,
        IReadOnlyCollection<(string, string)> cycleEdges,
        ref int cycleCount)
    {
        string source = SanitizeId(edge.Source);
        string target = SanitizeId(edge.Target);
        // The lookup uses the raw Ids, because CycleEdges holds unsanitized Ids. Only an exact
        // (source, target) match in that direction counts.
        bool isCycle = cycleEdges.Contains((edge.Source, edge.Target));
        if (isCycle) { cycleCount++; }

        string arrow = isCycle
            ? "-[#red,dashed]->"
            : GetArrow(edge.Type);

        string label = string.IsNullOrEmpty(edge.Label)
            ? ""
            : $" : {EscapeLabel(edge.Label)}";

        sb.AppendLine($"{source} {arrow} {target}{label}");
    }

    /// <summary>
    /// Restituisce l'URL per visualizzare il diagramma in browser
    /// tramite il servizio PlantUML online (senza Java locale).
    /// </summary>
    public static string GetOnlineUrl(string plantUmlSource)
    {
        // Each UTF-8 byte becomes two uppercase hex digits with no dashes and no compression, so
        // the URL suffix is twice the byte count. For example, "@s" becomes "4073". The "~h"
        // prefix in the base URL marks the payload as hex.
        string encoded = BitConverter.ToString(Encoding.UTF8.GetBytes(plantUmlSource))
            .Replace("-", "");
        return OnlineBaseUrl + encoded;
    }

    /// <summary>
    /// Escapa caratteri speciali nelle label PlantUML: backslash, virgolette, newline.
    /// PlantUML interpreta "\"" come carattere literal, "\n" come a capo.
    /// </summary>
    public static string EscapeLabel(string text)
    {
        // A null or empty label becomes an empty string.
        if (string.IsNullOrEmpty(text)) { return string.Empty; }
        return text
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r\n", "\\n", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\r", "\\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only these three exact lowercase types are drawn as database shapes. Any other type,
    /// including an unknown one, becomes a rectangle.
    /// </summary>
    private static bool IsTableNode(string type) =>
        type is "table-in" or "table-out" or "table";

    /// <summary>
    /// Identificatore PlantUML: lettere, cifre e underscore.
    /// Gli identificatori Oracle (schema.nome oppure lower con digit) sono
    /// già compatibili, ma normalizziamo per sicurezza.
    /// </summary>
    private static string SanitizeId(string id)
    {
        // A null Id sanitizes to an empty alias.
        return Regex.Replace(id ?? string.Empty, "[^A-Za-z0-9_]", "_");
    }

    /// <summary>
    /// Mappa node.Type → stereotipo leggibile.
    /// Mantiene separata la logica di visualizzazione (forma) dalla logica semantica.
    /// </summary>
    private static string GetStereotype(string type) => type switch
    {
        "procedure" => "Procedure",
        "function" => "Function",
        "package" => "Package",
        "packagebody" => "Package Body",
        "trigger" => "Trigger",
        "table-in" => "IN",
        "table-out" => "OUT",
        "table" => "Table",
        "external" => "External",
        _ => type
    };

    /// <summary>
    /// Mappa il tipo di arco alla freccia PlantUML.
    /// --> = freccia piena (flusso forte), ..> = tratteggio (chiamata).
    /// </summary>
    private static string GetArrow(string type) => type switch
    {
        "select" => "-->",
        "write" => "-->",
        "call" => "..>",  // chiamata = dipendenza tratteggiata
        _ => "-->"
    };
}

/// <summary>
/// Fase 14 — un package Oracle trattato come cluster PlantUML
/// (raggruppato dentro un rettangolo <c>package "NOME" { ... }</c>).
/// </summary>
public sealed class PlantUmlCluster
{
    public string Name { get; init; } = string.Empty;

    /// <summary>Node Id (NON sanitizzati) appartenenti al cluster.</summary>
    public List<string> NodeIds { get; } = new List<string>();
}

/// <summary>
/// Fase 14 — output del layout auto: ordine nodi/rank, cicli, crossing,
/// cluster per package. Usato da
/// <see cref="PlantUmlExporter.ExportWithLayout"/>.
/// </summary>
public sealed class PlantUmlLayoutResult
{
    /// <summary>Numero di incroci prima della minimizzazione.</summary>
    public int CrossingsBefore { get; init; }

    /// <summary>Numero di incroci dopo la minimizzazione.</summary>
    public int CrossingsAfter { get; init; }

    /// <summary>Node Id nell'ordine finale (Sugiyama + barycenter).</summary>
    public IReadOnlyList<string> NodeOrder { get; init; } = Array.Empty<string>();

    /// <summary>Rank Sugiyama per node Id (NON sanitizzato).</summary>
    public IReadOnlyDictionary<string, int> Ranks { get; init; } = new Dictionary<string, int>();

    /// <summary>Archi riconosciuti come back-edges / cicli (tracciati in rosso).</summary>
    public IReadOnlyCollection<(string Source, string Target)> CycleEdges { get; init; }
        = Array.Empty<(string, string)>();

    /// <summary>Cluster per package Oracle (rettangoli raggruppatori).</summary>
    public IReadOnlyList<PlantUmlCluster> Clusters { get; init; } = Array.Empty<PlantUmlCluster>();
}
