/*
 * Maps a requested family, size, weight and slant to an installed SkiaSharp typeface. Resolve
 * walks a candidate chain: caller overrides first, then system UI names picked by size, then the
 * fixed substitution table, and otherwise the family itself followed by sans defaults. It keeps
 * the first candidate that is in the installed set and loads, and falls back to Skia's default
 * face when none does. Installed names are enumerated lazily and only once. Loaded typefaces and
 * per-character fallbacks are cached in concurrent dictionaries, and each resolution is recorded
 * for ResolutionReport.
 */
using System.Collections.Concurrent;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

public sealed class SlideFontMap
{
	/// <summary>
	/// Case-insensitive set of installed family names, built on first use from the constructor's
	/// list or, when that is null, from the platform font manager.
	/// </summary>
	private readonly Lazy<HashSet<string>> _installed;
	/// <summary>
	/// Checked before any built-in chain; the default empty dictionary compares keys ordinally and
	/// case-sensitively.
	/// </summary>
	private readonly IReadOnlyDictionary<string, string[]> _overrides;

	/// <summary>
	/// Null results are stored too, so a candidate that fails to load is not asked for again at the
	/// same weight and slant.
	/// </summary>
	private readonly ConcurrentDictionary<(string Family, int Weight, bool Italic), SKTypeface?> _typefaces = new();
	/// <summary>
	/// One line per requested family; a later resolution of the same family overwrites the earlier
	/// line.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> _report = new(StringComparer.Ordinal);

	public SlideFontMap(IEnumerable<string>? installedFamilies = null, IReadOnlyDictionary<string, string[]>? overrides = null)
	{
		_installed = new Lazy<HashSet<string>>(
			() => new HashSet<string>(installedFamilies ?? SKFontManager.Default.GetFontFamilies(), StringComparer.OrdinalIgnoreCase));
		_overrides = overrides ?? new Dictionary<string, string[]>();
	}

	private static readonly string[] SansChainTail = ["Segoe UI", "Arial", "Helvetica Neue", "Helvetica"];
	private static readonly string[] SerifChain = ["Georgia", "Cambria", "Times New Roman", "Times"];
	private static readonly string[] MonoChain = ["Cascadia Mono", "Cascadia Code", "Consolas", "Courier New", "Menlo"];
	private static readonly string[] GroteskChain = ["Arial", "Segoe UI", "Helvetica Neue", "Helvetica"];
	private static readonly string[] HumanistChain = ["Segoe UI", "Segoe UI Variable Text", "Arial"];

	/// <summary>
	/// Human-readable description of the substitutions; the lookup itself goes through Overrides,
	/// SystemSansNames, Fixed and Chain.
	/// </summary>
	public static IReadOnlyList<(string Keynote, string Ralvalia)> Pairings { get; } =
	[
		("SF Pro / SF Pro Display / SF Pro Text / system UI", "Segoe UI Variable Display (24 pt and up), Text (12 to 24), Small (below 12); Segoe UI when Variable is absent"),
		("New York", "Georgia"),
		("Iowan Old Style (the look serif)", "Georgia (Roman up to weight 500, Bold above, as the Mac picks Iowan's four faces)"),
		("SF Mono / Menlo / Monaco", "Cascadia Mono"),
		("Helvetica Neue / Helvetica", "Arial (metric-compatible with Helvetica)"),
		("Avenir / Avenir Next / Gill Sans / Optima / Lucida Grande", "Segoe UI"),
		("Palatino / Hoefler Text / Baskerville / Didot / Charter", "Georgia (Palatino Linotype for Palatino)"),
		("Times", "Times New Roman"),
		("Courier", "Courier New"),
		("Calibri / Cambria / Arial / Times New Roman / Consolas / Courier New", "the same face when installed; the Mac resolver's substitutes otherwise"),
	];

	/// <summary>
	/// Case-insensitive. Chains that start with the requested family keep that face whenever it is
	/// installed.
	/// </summary>
	private static readonly Dictionary<string, string[]> Fixed = new(StringComparer.OrdinalIgnoreCase)
	{
		["New York"] = SerifChain,
		["New York Medium"] = SerifChain,
		["Iowan Old Style"] = SerifChain,
		["Hoefler Text"] = SerifChain,
		["Charter"] = SerifChain,
		["Baskerville"] = SerifChain,
		["Didot"] = SerifChain,
		["Palatino"] = ["Palatino Linotype", "Georgia", "Times New Roman"],
		["Times"] = ["Times New Roman", "Times"],
		["SF Mono"] = MonoChain,
		["Menlo"] = MonoChain,
		["Monaco"] = MonoChain,
		["Courier"] = ["Courier New", "Courier"],
		["Helvetica Neue"] = GroteskChain,
		["Helvetica"] = GroteskChain,
		["Avenir"] = HumanistChain,
		["Avenir Next"] = HumanistChain,
		["Gill Sans"] = HumanistChain,
		["Optima"] = HumanistChain,
		["Lucida Grande"] = HumanistChain,
		["Futura"] = ["Century Gothic", "Segoe UI", "Arial"],
		["American Typewriter"] = ["Courier New", "Georgia"],
		["Calibri"] = ["Calibri", "Carlito", "Arial", "Helvetica Neue"],
		["Cambria"] = ["Cambria", "Caladea", "Times New Roman", "Times"],
		["Arial"] = ["Arial", "Helvetica"],
		["Times New Roman"] = ["Times New Roman", "Times"],
		["Aptos"] = ["Aptos", "Arial", "Helvetica Neue"],
		["Consolas"] = ["Consolas", "Cascadia Mono", "Menlo"],
		["Courier New"] = ["Courier New", "Courier", "Menlo"],
	};

	private static readonly HashSet<string> SystemSansNames = new(StringComparer.OrdinalIgnoreCase)
	{
		"SF Pro", "SF Pro Display", "SF Pro Text", "SF Pro Rounded",
		".AppleSystemUIFont", "-apple-system", "system-ui", "BlinkMacSystemFont",
	};

	public static SlideFontMap Default { get; } = new();

	public void Warm() => _ = _installed.Value;

	// The family enumeration walks the whole platform font collection. This runs
	// it ahead of the first render; a render that races the warm blocks until it
	// settles. Idempotent.
	private static int _warmStarted;

	public static void WarmDefaultInBackground()
	{
		// Only the first caller swaps 0 to 1 and starts the task; every later call returns at
		// once.
		if (Interlocked.Exchange(ref _warmStarted, 1) != 0)
		{
			return;
		}
		_ = Task.Run(() =>
		{
			try
			{
				Default.Warm();
			}
			catch
			{
				// Nobody is waiting; the first render that needs the map meets
				// the failure itself.
			}
		});
	}

	public IReadOnlyList<string> ResolutionReport()
	{
		List<string> lines = [];
		// Sorted ordinally so the report order does not depend on which thread resolved first.
		lines.AddRange(_report.Values.Order(StringComparer.Ordinal));
		return lines.AsReadOnly();
	}

	// The weight a run is drawn at: 400 when unset, bold lifting it to at least
	// 700, clamped to the font weight range.
	public static double EffectiveWeight(double? weight, bool bold)
	{
		// Examples: weight 300 with bold gives 700, 900 with bold stays 900, and unset without
		// bold gives 400.
		return Math.Clamp(bold ? Math.Max(weight ?? 400, 700) : (weight ?? 400), 1, 1000);
	}

	public ResolvedFace Resolve(string family, double size, double weight, bool italic)
	{
		// Rounded and clamped so that, for example, 649.6 asks for 650 and 0 asks for 1.
		int wanted = (int)Math.Clamp(Math.Round(weight), 1, 1000);
		foreach (string candidate in Chain(family, size))
		{
			if (!_installed.Value.Contains(candidate))
			{
				continue;
			}

			// Candidates in the serif chain are asked only for 400 or 700.
			SKTypeface? typeface = Typeface(candidate, SnapWeight(candidate, wanted), italic);
			if (typeface == null)
			{
				continue;
			}

			bool syntheticItalic = italic && typeface.FontSlant == SKFontStyleSlant.Upright;
			// Bold is faked only when at least 600 is wanted and the face found is lighter than
			// 500. For example, asking for 700 and getting a 400 face sets the flag, while asking
			// for 550 never does.
			bool syntheticBold = wanted >= 600 && typeface.FontWeight < 500;

			_report[family] = family + " -> " + candidate;
			return new ResolvedFace(typeface, candidate, syntheticItalic, syntheticBold);
		}

		// Reached when no candidate is installed and loads; the report names the default face so
		// the substitution shows up.
		SKTypeface fallback = SKTypeface.Default;
		string fallbackFamily = fallback.FamilyName;
		_report[family] = family + " -> (Skia default: " + fallbackFamily + ")";
		return new ResolvedFace(fallback, fallbackFamily, italic && fallback.FontSlant == SKFontStyleSlant.Upright, wanted >= 600 && fallback.FontWeight < 500);
	}

	public string DisplayFamily(string family, double size, double weight, bool italic) => Resolve(family, size, weight, italic).Family;

	// Per-scalar fallback: null when nothing covers the scalar or when Skia
	// answers with the primary family itself.
	public ResolvedFace? ResolveFallback(string primaryFamily, int weight, bool italic, int scalar)
	{
		// Cached per scalar, so each character code is matched once per family, weight and slant.
		// The empty array passes no language tags to MatchCharacter.
		SKTypeface? fallback = _fallbacks.GetOrAdd(
			(primaryFamily, weight, italic, scalar),
			key => SKFontManager.Default.MatchCharacter(
				key.Family,
				key.Weight,
				(int)SKFontStyleWidth.Normal,
				key.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright,
				[],
				key.Scalar));
		// A match in the requested family adds nothing over the primary face, so null sends the
		// caller on with the primary.
		if (fallback == null || string.Equals(fallback.FamilyName, primaryFamily, StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		return new ResolvedFace(fallback, fallback.FamilyName, italic && fallback.FontSlant == SKFontStyleSlant.Upright, weight >= 600 && fallback.FontWeight < 500);
	}

	private readonly ConcurrentDictionary<(string Family, int Weight, bool Italic, int Scalar), SKTypeface?> _fallbacks = new();

	private static int SnapWeight(string candidate, int weight)
	{
		// Members of the serif chain snap to Regular or Bold: 500 gives 400 and 501 gives 700.
		// Other families keep the exact weight.
		return Array.Exists(SerifChain, name => string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))
			? (weight <= 500 ? 400 : 700)
			: weight;
	}

	private SKTypeface? Typeface(string candidate, int weight, bool italic)
	{
		return _typefaces.GetOrAdd((candidate, weight, italic), key =>
		{
			SKFontStyleSlant slant = key.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
			return SKTypeface.FromFamilyName(key.Family, key.Weight, (int)SKFontStyleWidth.Normal, slant);
		});
	}

	private string[] Chain(string family, double size)
	{
		if (_overrides.TryGetValue(family, out string[]? overridden))
		{
			return overridden;
		}

		if (SystemSansNames.Contains(family))
		{
			// Size picks the optical variant: 24 and up tries Display first, 12 to below 24 tries
			// Text, and below 12 tries Small. For example, 18 tries Text and then Display.
			string[] optical = size >= 24
				? ["Segoe UI Variable Display", "Segoe UI Variable Text"]
				: size >= 12
					? ["Segoe UI Variable Text", "Segoe UI Variable Display"]
					: ["Segoe UI Variable Small", "Segoe UI Variable Text"];
			return [.. optical, .. SansChainTail];
		}

		if (Fixed.TryGetValue(family, out string[]? chain))
		{
			return chain;
		}

		// An unknown family is tried as given, then Segoe UI Variable Text and the shared sans
		// tail.
		return [family, "Segoe UI Variable Text", .. SansChainTail];
	}
}
