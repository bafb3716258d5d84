using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.TableTextValue))]
[JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.TableApplyRequest))]
[JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.TableClipboardValue))]
[JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.TableCopyRequest))]
[JsonSerializable(typeof(global::RALVALIA.Core.Slides.Contracts.TablePreviewRequest))]
public partial class TableJsonContext : JsonSerializerContext
{
}
