using System.Text.Json;

namespace RALVALIA.Presentation.Slides;

/// <summary>Which authored slide elements take typing on the canvas.</summary>
public static class SlidesTextSlotPolicy
{
    /// <summary>
    /// An element with the given id that holds a text body, is not an equation or chart, and is
    /// not locked, the same rule the authored frames use for inline text.
    /// </summary>
    public static bool SupportsCanvasTextEditing(JsonElement element, string elementId)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String || id.GetString() != elementId
            || !element.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.Object)
            return false;
        if (!element.TryGetProperty("editing", out var editing) || editing.ValueKind != JsonValueKind.Object)
            return true;
        static bool Has(JsonElement editing, string name)
            => editing.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
        return !Has(editing, "equation") && !Has(editing, "chart")
            && !(editing.TryGetProperty("isLocked", out var locked) && locked.ValueKind == JsonValueKind.True);
    }
}
