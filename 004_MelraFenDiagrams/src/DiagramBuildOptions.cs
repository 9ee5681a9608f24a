using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.State;

namespace MelraFen.Diagrams
{
    /// <summary>
    /// Options a screen can pass when it builds one diagram. These options only say HOW the
    /// host should build it.
    /// </summary>
    public sealed class DiagramBuildOptions
    {
        /// <summary>Dark style diagram.</summary>
        public bool Dark { get; set; } = false;

        /// <summary>Swimlane axis.</summary>
        public SwimlaneAxis Axis { get; set; }

        /// <summary>State column to draw the state diagram for. null when none was passed.</summary>
        public StateColumnCandidate? StateColumn { get; set; } = null;

        /// <summary>Options for the graph engines.</summary>
        public PlantUmlOptions GraphOptions { get; set; } = null!;

        /// <summary>Maximum number of statement text fully printed per node — the number beyond is folded. 0 skips shortening.</summary>
        public int StatementsPerNode { get; set; }

        /// <summary>Maximum number of characters of a condition per decision node — the rest is folded.</summary>
        public int ConditionLength { get; set; }

        /// <summary>Start collapsing when an overview exceeds this node-equivalent size. 0 or less assumes no clustering.</summary>
        public int ClusterThreshold { get; set; } = 40;

        /// <summary>Lanes over this count are folded into a single lane.</summary>
        public int LaneLimit { get; set; } = 8;

        /// <summary>Maximum number of statement/variable items per data node (ERD table columns etc.) — the rest is folded.</summary>
        public int ItemsPerNode { get; set; }

        /// <summary>Column IN/OUT options.</summary>
        public MelraFen.Diagrams.ColumnIo.ColumnIoDiagramOptions ColumnIo { get; set; } = new();

        /// <summary>Turn shortening on with the standard limits.</summary>
        public static DiagramBuildOptions Compact(DiagramBuildOptions? from = null)
        {
            // Changes and returns the instance it is given, not a copy, so the caller's options
            // object is changed as well.
            var o = from ?? new DiagramBuildOptions();
            // The standard compact limits: 4 statements, 60 characters, 8 lanes and 6 items per
            // node.
            o.StatementsPerNode = 4;
            o.ConditionLength = 60;
            // 8 is already the default of LaneLimit; setting it here resets any other value the
            // caller had set.
            o.LaneLimit = 8;
            o.ItemsPerNode = 6;
            return o;
        }
    }
}
