using System.Collections.Immutable;
using MelraFen.Core.Lineage;
using MelraFen.Diagrams.Pipeline;

namespace MelraFen.Diagrams.Erd;
