using MelraFen.Diagrams.Pipeline;

namespace MelraFen.Diagrams.Erd;
