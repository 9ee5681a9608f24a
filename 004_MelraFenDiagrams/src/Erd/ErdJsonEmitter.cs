using System.Collections.Immutable;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelraFen.Diagrams.Erd;
