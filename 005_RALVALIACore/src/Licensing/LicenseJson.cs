namespace RALVALIA.Core.Licensing
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RALVALIA.Core.Licensing.TokenClaims))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RALVALIA.Core.Licensing.TokenReply))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RALVALIA.Core.Licensing.DecisionClaims))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RALVALIA.Core.Licensing.RecordFile))]
    internal sealed partial class LicenseJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
