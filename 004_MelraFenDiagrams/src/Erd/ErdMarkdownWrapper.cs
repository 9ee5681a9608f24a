
namespace MelraFen.Diagrams.Erd;
