using System.Collections.Immutable;

namespace MelraFen.Diagrams.Erd;
