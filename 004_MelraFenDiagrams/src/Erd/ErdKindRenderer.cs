using MelraFen.Core.Lineage;

namespace MelraFen.Diagrams.Erd;
