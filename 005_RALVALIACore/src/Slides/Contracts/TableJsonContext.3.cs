using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

[JsonSerializable(typeof(TableApplyRequest))]
[JsonSerializable(typeof(TableTextValue))]
[JsonSerializable(typeof(TableClipboardValue))]
[JsonSerializable(typeof(TableCopyRequest))]
[JsonSerializable(typeof(TablePreviewRequest))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class TableJsonContext : JsonSerializerContext;
