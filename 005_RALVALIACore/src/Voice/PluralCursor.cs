using System.Collections.ObjectModel;

namespace RALVALIA.Core.Voice;

/// <summary>A read-only view over the items a caller counted, handed out fresh per call.</summary>
public sealed class PluralCursor<T>(IList<T> items) : ReadOnlyCollection<T>(items);
