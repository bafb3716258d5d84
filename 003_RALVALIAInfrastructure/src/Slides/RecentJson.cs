using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Infrastructure.Slides;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(RecentDecks.RecentFile))]
internal sealed partial class RecentJson : JsonSerializerContext
{
}
