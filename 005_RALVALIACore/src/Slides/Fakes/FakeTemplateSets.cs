/*
 * Builds an in-memory template set catalog from two fixed tables: general sets, and academic sets
 * that are each tied to one academic field. Contains checks an id against both tables, ignoring
 * case. Catalog always returns the collections, fields and sets, and attaches preview placeholders
 * only when composed is true.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

internal static class FakeTemplateSets
{
    /// <summary>
    /// Each entry becomes a set in the "general" collection with no academic field.
    /// </summary>
    private static readonly (string Id, string Name)[] General =
    [
        ("editorial", "Editorial"),
        ("grid", "Grid"),
        ("studio", "Studio"),
        ("signal", "Signal"),
        ("gallery", "Gallery"),
        ("paper", "Paper"),
        ("orbit", "Orbit"),
        ("terrace", "Terrace")
    ];
    /// <summary>
    /// The catalog's Fields list is derived from this table in the same order, so adding a row here
    /// adds both a set and a field.
    /// </summary>
    private static readonly (string Id, string Name, string FieldId, string FieldName)[] Academic =
    [
        ("academicClinicalAtlas", "Clinical Atlas", "medicine", "Medicine & health sciences"),
        ("academicVectorBench", "Vector Bench", "engineering", "Engineering"),
        ("academicProtocol", "Protocol", "computerScience", "Computer science"),
        ("academicSpectral", "Spectral", "physicsChemistry", "Physics & chemistry"),
        ("academicFieldnote", "Fieldnote", "biology", "Life sciences & biology"),
        ("academicLemma", "Lemma", "mathematics", "Mathematics & statistics"),
        ("academicCognition", "Cognition", "psychology", "Psychology & cognitive science"),
        ("academicCommonGround", "Common Ground", "socialSciences", "Social sciences"),
        ("academicMarginal", "Marginal", "economics", "Economics & business"),
        ("academicRatio", "Ratio", "law", "Law"),
        ("academicPalimpsest", "Palimpsest", "humanities", "Humanities"),
        ("academicLearningLoop", "Learning Loop", "education", "Education"),
        ("academicSection01", "Section / 01", "architecture", "Architecture & design"),
        ("academicStrata", "Strata", "earthEnvironment", "Earth & environmental science")
    ];

    /// <summary>
    /// Matching ignores case, so "Grid" finds "grid"; an id found in neither table gives false.
    /// </summary>
    internal static bool Contains(string id) => General.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
        || Academic.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));

    internal static TemplateSetCatalog Catalog(bool composed)
    {
        TemplateSetCatalog catalog = new()
        {
            Collections =
            [
                new() { Id = "general", Name = "General" },
                new() { Id = "academic", Name = "Academic" }
            ],
            Fields = Academic.Select(item => new TemplateSetField { Id = item.FieldId, Name = item.FieldName }).ToList()
        };
        // General sets are added first, so the catalog lists the eight general sets before the
        // fourteen academic ones.
        foreach ((string Id, string Name) item in General)
            catalog.Sets.Add(new() { Id = item.Id, Name = item.Name, Collection = "general" });
        foreach ((string Id, string Name, string FieldId, string FieldName) item in Academic)
            catalog.Sets.Add(new()
            {
                Id = item.Id,
                Name = item.Name,
                Collection = "academic",
                AcademicField = new() { Id = item.FieldId, Name = item.FieldName }
            });
        // Without composition the sets carry only metadata and no preview objects.
        if (!composed)
            return catalog;

        foreach (TemplateSetInfo set in catalog.Sets)
        {
            // 1280 by 720 is a 16:9 frame, used for the main preview and for each strip entry.
            set.Preview = new() { Width = 1280, Height = 720 };
            set.Strip =
            [
                new() { Width = 1280, Height = 720 },
                new() { Width = 1280, Height = 720 },
                new() { Width = 1280, Height = 720 }
            ];
            // Previews holds four entries: the main preview first, then the three strip entries in
            // order.
            set.Previews = [set.Preview, .. set.Strip];
        }
        return catalog;
    }
}
