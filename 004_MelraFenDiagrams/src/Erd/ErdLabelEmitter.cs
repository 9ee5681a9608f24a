using System.Collections.Immutable;
using MelraFen.Core.Lineage;

namespace MelraFen.Diagrams.Erd;
