namespace RALVALIA.Infrastructure.Slides
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RALVALIA.Infrastructure.Slides.HomeTalkDraft))]
    internal sealed partial class HomeTalkDraftJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
