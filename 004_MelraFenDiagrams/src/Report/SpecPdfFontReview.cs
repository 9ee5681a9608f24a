namespace MelraFen.Diagrams.Report;
