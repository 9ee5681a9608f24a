using System.Collections.Immutable;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelraFen.Core.Lineage;

namespace MelraFen.Diagrams.Erd;
