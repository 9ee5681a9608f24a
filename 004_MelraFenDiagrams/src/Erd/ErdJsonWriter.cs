using System.Text.Json;

namespace MelraFen.Diagrams.Erd;
