namespace MelraFen.Diagrams.Erd;
