/*
 * Keeps two slot caches, one for filled ink marks and one for text boxes, whose slot indices are
 * passed to caller-supplied prepare and clear callbacks, plus a map of authored answer regions and
 * static math for budgets, timing and paper effects. Each cache links slots sharing an id into a
 * chain through a next array whose head sits in a dictionary, and stamps every slot with a version
 * counter. A Prepare call for a new frame retires every slot not stamped by the previous Prepare,
 * so only entries used by the latest or preceding frame stay. RevealAuthorized reads the region
 * map that AnnotationAnswerSourceAuthority.Prepare fills.
 */
using System.Numerics;
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Slides.Rendering.Annotation;

/// <summary>
/// Retained-ink coherence cache. Identity keeps the latest and the preceding immutable frames warm.
/// </summary>
public sealed class AnnotationPreparedMarkIndex
{
	/// <summary>
	/// 512 is twice the 256-mark limit in Prepare: after retirement only slots stamped by the
	/// preceding frame remain, at most one per mark, and the new frame adds at most one per mark,
	/// so both fit.
	/// </summary>
	public const int Capacity = 512;
	/// <summary>
	/// Maps a mark id to the first slot of its chain; ordinal comparison, so ids differing only in
	/// case get separate chains.
	/// </summary>
	private readonly Dictionary<string, int> _heads = new(Capacity, StringComparer.Ordinal);
	private readonly AnnotationMark?[] _marks = new AnnotationMark?[Capacity];
	/// <summary>
	/// Slot index of the next entry with the same id, or -1 at the chain end; only meaningful for
	/// occupied slots.
	/// </summary>
	private readonly int[] _next = new int[Capacity];
	/// <summary>
	/// Value of _version when the slot was last prepared or found; retirement compares it with the
	/// previous frame's stamp.
	/// </summary>
	private readonly long[] _versions = new long[Capacity];
	/// <summary>
	/// The two frame objects most recently passed to Prepare, compared by reference so an unchanged
	/// frame can skip work.
	/// </summary>
	private AnnotationRenderFrame? _latest, _preceding;
	private long _version;
	/// <summary>
	/// True when any path is filled and has at least three points, the fewest that enclose an area;
	/// marks without one are never cached.
	/// </summary>
	public static bool HasFilled(AnnotationMark mark)
	{
		for (int i = 0; i < mark.Paths.Count; i++)
			if (mark.Paths[i].Filled && mark.Paths[i].Points.Count >= 3) return true;
		return false;
	}
	/// <summary>
	/// Walks the id's chain and matches by object reference, so an equal but distinct mark instance
	/// is not found and gets its own slot.
	/// </summary>
	public int Find(AnnotationMark mark)
	{
		if (!_heads.TryGetValue(mark.Id, out int i)) return -1;
		while (i >= 0) { if (ReferenceEquals(_marks[i], mark)) return i; i = _next[i]; }
		return -1;
	}
	/// <summary>
	/// Returns false when the frame has more than 256 marks, when an id already holding two or more
	/// slots needs another, or when no slot is free; true means every filled mark has a slot.
	/// </summary>
	public bool Prepare(AnnotationRenderFrame ink, Action<int, AnnotationMark> prepare, Action<int> clear)
	{
		if (ink.Marks.Count > 256) return false;
		// Repeating one of the last two frames returns early only if every filled mark still has a
		// slot, and then no stamp or version changes.
		if (ReferenceEquals(ink, _latest) || ReferenceEquals(ink, _preceding))
		{
			bool complete = true;
			for (int i = 0; i < ink.Marks.Count; i++) if (HasFilled(ink.Marks[i]) && Find(ink.Marks[i]) < 0) { complete = false; break; }
			if (complete) return true;
		}
		// frame is the stamp used by the previous Prepare. Trace: the first call stamps its marks
		// 1; the second has frame 1, keeps them and restamps reused ones 2; a third has frame 2
		// and retires slots still at 1, the marks used by neither of the last two frames.
		long frame = _version++;
		_preceding = _latest; _latest = ink;
		// Retirement runs before allocation, so freed slots can be reused by this frame's new
		// marks.
		for (int i = 0; i < Capacity; i++) if (_marks[i] is not null && _versions[i] != frame) Retire(i, clear);
		for (int m = 0; m < ink.Marks.Count; m++)
		{
			AnnotationMark mark = ink.Marks[m];
			if (!HasFilled(mark)) continue;
			int existing = Find(mark);
			// Restamping with the new version keeps this slot through the next Prepare.
			if (existing >= 0) _versions[existing] = _version;
			else
			{
				// -1 means the id has no chain yet; otherwise the new slot is pushed in front of
				// the existing one.
				int oldHead = _heads.GetValueOrDefault(mark.Id, -1);
				// A split mark can have several inert islands. One free slot must not hide another unprepared island for that same mark.
				if (oldHead >= 0 && _next[oldHead] >= 0) return false;
				// Linear scan for the lowest free slot.
				int slot = 0; while (slot < Capacity && _marks[slot] is not null) slot++;
				if (slot == Capacity) return false;
				// The callback runs before the slot is recorded, so an exception from it leaves
				// the slot free.
				prepare(slot, mark);
				_marks[slot] = mark; _versions[slot] = _version; _next[slot] = oldHead; _heads[mark.Id] = slot;
			}
		}
		return true;
	}
	/// <summary>
	/// Unlinks the slot from its id's chain, removing the dictionary entry when it was the only
	/// one, then calls clear and resets the slot so Find and the free-slot scan skip it.
	/// </summary>
	private void Retire(int index, Action<int> clear)
	{
		string id = _marks[index]!.Id;
		int head = _heads[id];
		if (head == index)
		{
			if (_next[index] < 0) _heads.Remove(id);
			else _heads[id] = _next[index];
		}
		else
		{
			int p = head;
			// Walks from the head to the predecessor and splices the slot out.
			while (p >= 0) { if (_next[p] == index) { _next[p] = _next[index]; break; } p = _next[p]; }
		}
		clear(index); _marks[index] = null; _next[index] = -1; _versions[index] = 0;
	}
	/// <summary>
	/// Retires every occupied slot through the callback and resets frame references and the
	/// version, so the next Prepare starts again from stamp 0.
	/// </summary>
	public void Clear(Action<int> clear)
	{
		for (int i = 0; i < Capacity; i++) if (_marks[i] is not null) Retire(i, clear);
		_latest = _preceding = null; _version = 0;
	}
}

/// <summary>
/// Visual-effect authority is not ordinary teaching metadata. A resolved answer reveal
/// must bind only its authored source Region; tampered DOM or retained-frame metadata
/// cannot turn an inert native parent into a fullscreen mutation token. Playful effects
/// without a source Region are presentation-local Next-edge morphology and never fetch
/// an ignored Native/Web fixed-surface sample.
/// </summary>
public sealed class AnnotationAnswerSourceAuthority
{
		/// <summary>
		/// Region per underlay id, compared ignoring case; only regions with positive width and
		/// height are stored, and at most 128 are held.
		/// </summary>
		private readonly Dictionary<string, AnnotationBounds> _regions = new(128, StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// A non-null underlay list replaces the whole map, while a key with a region adds or
		/// overwrites one entry. Returns false only when the list has more than 128 items, leaving
		/// the map untouched, or when a new key would be a 129th entry.
		/// </summary>
		public bool Prepare(string? key, AnnotationBounds? region, IReadOnlyList<AnnotationAuthoredUnderlayer>? authoredUnderlays)
	{
		if (authoredUnderlays is not null)
		{
			if (authoredUnderlays.Count > 128) return false;
			// Replacement starts from an empty map, so ids absent from the new list lose their
			// region.
			_regions.Clear();
			for (int i = 0; i < authoredUnderlays.Count; i++)
			{
				AnnotationAuthoredUnderlayer underlay = authoredUnderlays[i];
				// Zero or negative sized regions are skipped; a later duplicate id overwrites an
				// earlier one.
				if (underlay.Region.Width > 0 && underlay.Region.Height > 0) _regions[underlay.Id] = underlay.Region;
			}
			return true;
		}
		// A null key or an empty region changes nothing and still reports success.
		if (key is not null && region is { Width: > 0, Height: > 0 } authoredRegion)
		{
			// At the cap an existing key may still be updated, since that does not grow the map.
			if (_regions.Count == 128 && !_regions.ContainsKey(key)) return false;
			_regions[key] = authoredRegion;
		}
		return true;
	}
	public bool TryGetRegion(string id, out AnnotationBounds region)
	{
		return _regions.TryGetValue(id, out region);
	}
	public void Clear() => _regions.Clear();
}

/// <summary>
/// Width-keyed text roster for complete presentation-ink replacement. Identity values remain hot only so an immutable presentation treatment can be reapplied;
/// mutable default surfaces never use it as a substitute for their ordinary logical/backing-pixel validity predicate.
/// </summary>
public sealed class AnnotationTextPreparationIndex
{
	/// <summary>
	/// 784 is 2 × (256 marks + 136 effects), the per-frame limits in Prepare, so slots kept from
	/// the preceding frame and those added by the next can coexist.
	/// </summary>
	public const int Capacity = 784;
	/// <summary>
	/// Complete rebuilding may retain an entry only when its logical width, height, font, alignment and text exactly match the next member.
	/// </summary>
	private readonly Dictionary<string, int> _heads = new(Capacity, StringComparer.Ordinal);
	/// <summary>
	/// Parallel arrays hold each slot's cache key: id, text, box size, font size, bold and
	/// centering.
	/// </summary>
	private readonly string?[] _ids = new string?[Capacity], _texts = new string?[Capacity];
	private readonly double[] _widths = new double[Capacity], _heights = new double[Capacity];
	private readonly double[] _fontSizes = new double[Capacity];
	private readonly bool[] _bold = new bool[Capacity], _centered = new bool[Capacity];
	private readonly int[] _next = new int[Capacity];
	private readonly long[] _versions = new long[Capacity];
	private long _version;
	private AnnotationRenderFrame? _latestInk, _precedingInk;
	/// <summary>
	/// A slot matches only when size, font size, boldness, centering and text all equal the request
	/// exactly; a missing geometry compares as font size 22, not bold. Sizes use exact double
	/// equality.
	/// </summary>
	public int Find(string id, string text, AnnotationBounds bounds,
		AnnotationTextGeometry? geometry = null, bool centered = false)
	{
		if (!_heads.TryGetValue(id, out int i)) return -1;
		while (i >= 0)
		{
			if (_widths[i] == bounds.Width && _heights[i] == bounds.Height
				&& _fontSizes[i] == (geometry?.FontSize ?? 22)
				&& _bold[i] == (geometry?.Bold ?? false)
				&& _centered[i] == centered
				&& string.Equals(_texts[i], text, StringComparison.Ordinal))
				return i;
			i = _next[i];
		}
		return -1;
	}
	/// <summary>
	/// Same frame versioning as the mark index, keyed on text layout instead of object identity.
	/// Fails on more than 256 marks or 136 effects, or when PrepareOne fails; items prepared before
	/// a failure keep their new stamp.
	/// </summary>
	public bool Prepare(
		AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects,
		Action<int, string, string, AnnotationBounds> prepare, Action<int> clear)
	{
		ArgumentNullException.ThrowIfNull(ink);
		ArgumentNullException.ThrowIfNull(prepare);
		ArgumentNullException.ThrowIfNull(clear);
		if (ink.Marks.Count > 256 || effects is not null && effects.Count > 136) return false;
		// A repeated frame returns early only if ContainsAll finds every text item; effects are
		// compared by content, not by list identity.
		if (ReferenceEquals(ink, _latestInk) || ReferenceEquals(ink, _precedingInk))
		{
			if (ContainsAll(ink, effects)) return true;
		}

		long frame = _version++;
		_precedingInk = _latestInk;
		_latestInk = ink;
		for (int i = 0; i < Capacity; i++) if (_ids[i] is not null && _versions[i] != frame) Retire(i, clear);
		for (int i = 0; i < ink.Marks.Count; i++)
		{
			AnnotationMark mark = ink.Marks[i];
			// Only sticky notes and key-point stamps carry text; key points are laid out centered.
			if (NeedsText(mark) && !PrepareOne(
					mark.Id, MarkText(mark), MarkBounds(mark),
					prepare, mark.TextGeometry, AnnotationVisualMath.IsKeyPoint(mark))) return false;
		}
		if (effects is not null)
			for (int i = 0; i < effects.Count; i++)
			{
				AnnotationPlayfulEffect effect = effects[i];
				// Only Stamp and StickyNote effects are prepared, with default font and no
				// centering.
				if (effect.Kind is AnnotationPlayfulKind.Stamp or AnnotationPlayfulKind.StickyNote
					&& !PrepareOne(effect.Id, EffectText(effect), effect.Bounds, prepare)) return false;
			}
		return true;
	}
	/// <summary>
	/// Read-only check using Prepare's selection and keys, so true means Prepare would find every
	/// entry without allocating.
	/// </summary>
	private bool ContainsAll(AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects)
	{
		for (int i = 0; i < ink.Marks.Count; i++)
		{
			AnnotationMark mark = ink.Marks[i];
			if (NeedsText(mark) && Find(mark.Id, MarkText(mark), MarkBounds(mark),
					mark.TextGeometry, AnnotationVisualMath.IsKeyPoint(mark)) < 0) return false;
		}
		if (effects is not null)
			for (int i = 0; i < effects.Count; i++)
			{
				AnnotationPlayfulEffect effect = effects[i];
				if (effect.Kind is AnnotationPlayfulKind.Stamp or AnnotationPlayfulKind.StickyNote
					&& Find(effect.Id, EffectText(effect), effect.Bounds) < 0) return false;
			}
		return true;
	}

	/// <summary>
	/// A changed text or box size for an id adds a second slot rather than replacing the first; a
	/// third differing entry for that id is refused.
	/// </summary>
	private bool PrepareOne(string id, string text, AnnotationBounds bounds,
		Action<int, string, string, AnnotationBounds> prepare,
		AnnotationTextGeometry? geometry = null, bool centered = false)
	{
		int existing = Find(id, text, bounds, geometry, centered);
		// Found entries are restamped with the current version so the next Prepare keeps them.
		if (existing >= 0) { _versions[existing] = _version; return true; }
		int oldHead = _heads.GetValueOrDefault(id, -1);
		// A textured split can retain several islands. One free slot must not hide an unprepared island for the same mark.
		if (oldHead >= 0 && _next[oldHead] >= 0) return false;
		int slot = 0; while (slot < Capacity && _ids[slot] is not null) slot++;
		if (slot == Capacity) return false;
		// prepare receives the slot, id, text and bounds before the key is stored.
		prepare(slot, id, text, bounds);
		_ids[slot] = id; _texts[slot] = text;
		_widths[slot] = bounds.Width; _heights[slot] = bounds.Height;
		_fontSizes[slot] = geometry?.FontSize ?? 22;
		_bold[slot] = geometry?.Bold ?? false;
		_centered[slot] = centered;
		_versions[slot] = _version; _next[slot] = oldHead; _heads[id] = slot;
		return true;
	}

	/// <summary>
	/// Unlinks and clears the slot as the mark index does, also dropping its id and text so the
	/// slot reads as free.
	/// </summary>
	private void Retire(int index, Action<int> clear)
	{
		string id = _ids[index]!;
		int head = _heads[id];
		if (head == index)
		{
			if (_next[index] < 0) _heads.Remove(id);
			else _heads[id] = _next[index];
		}
		else
		{
			int p = head; while (p >= 0) { if (_next[p] == index) { _next[p] = _next[index]; break; } p = _next[p]; }
		}
		clear(index); _ids[index] = _texts[index] = null; _next[index] = -1; _versions[index] = 0;
	}
	public void Clear(Action<int> clear)
	{
		for (int i = 0; i < Capacity; i++) if (_ids[i] is not null) Retire(i, clear);
		_latestInk = _precedingInk = null; _version = 0;
	}
	/// <summary>
	/// A sticky note without text gets an empty string, any other mark "Key point".
	/// </summary>
	public static string MarkText(AnnotationMark mark) =>
		mark.Kind == AnnotationMarkKind.StickyNote ? mark.Text ?? "" : mark.Text ?? "Key point";
	public static bool NeedsText(AnnotationMark mark) =>
		mark.Kind == AnnotationMarkKind.StickyNote || AnnotationVisualMath.IsKeyPoint(mark);
	/// <summary>
	/// With text geometry the box sits at the origin with the geometry's size, so the cache key
	/// ignores where the mark is placed.
	/// </summary>
	public static AnnotationBounds MarkBounds(AnnotationMark mark)
	{
		AnnotationTextGeometry? geometry = mark.TextGeometry;
		return geometry is null ? mark.Bounds : new(0, 0, geometry.Width, geometry.Height);
	}
	/// <summary>
	/// Stamps without text show a check mark.
	/// </summary>
	public static string EffectText(AnnotationPlayfulEffect effect) =>
		effect.Kind == AnnotationPlayfulKind.StickyNote ? effect.Text ?? "" : effect.Text ?? "✓";
}

public static class AnnotationVisualMath
{
	/// <summary>
	/// The annotation-retained point-scratch ceiling across all scratch effects.
	/// </summary>
	public const int ScratchPointCapacity = 32_768;

	/// <summary>
	/// Matches only Stamp marks whose stamp name equals "keyPoint" ignoring case.
	/// </summary>
	public static bool IsKeyPoint(AnnotationMark mark) =>
		mark.Kind == AnnotationMarkKind.Stamp &&
		string.Equals(mark.Stamp, "keyPoint", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Native/Web scratch budget. Presentation admits only the mathematical path
	/// contract; the compatibility reveal projection owns its tighter raster budget.
	/// </summary>
	public static bool FitsScratchPointBudget(IReadOnlyList<AnnotationPlayfulEffect> effects)
	{
		// Each ScratchOff path may have at most 4096 points and all of them together at most
		// 32,768; other kinds cost nothing. Example: nine paths of 4000 points fail on the ninth,
		// as 36,000 exceeds the total.
		int remaining = ScratchPointCapacity;
		for (int i = 0; i < effects.Count; i++)
			if (effects[i].Kind == AnnotationPlayfulKind.ScratchOff)
			{
				if (effects[i].Path.Count > 4096) return false;
				remaining -= effects[i].Path.Count;
				if (remaining < 0) return false;
			}
		return true;
	}
	/// <summary>The near-opposite of a high-contrast pen keeps a filled key point separable.</summary>
	public static AnnotationColor OpposingHalo(AnnotationColor ink)
	{
		// Converts an 8-bit sRGB channel to linear light with the sRGB transfer curve.
		static double Linear(byte component)
		{
			double c = component / 255.0;
			return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
		}
		// Relative luminance with Rec. 709 weights, from 0 for black to 1 for white.
		double luminance = 0.2126 * Linear(ink.R) + 0.7152 * Linear(ink.G) + 0.0722 * Linear(ink.B);
		// Compares the contrast ratio against black with that against white and picks the
		// stronger, black on ties. Example: white ink gives 21 versus 1, so black; pure red
		// (luminance 0.2126) gives about 5.25 versus 4.0, so black.
		return (luminance + 0.05) / 0.05 >= 1.05 / (luminance + 0.05) ? new(0, 0, 0, 255) : new(255, 255, 255, 255);
	}
	/// <summary>Atomic complete-frame admission for resolved visual paths.</summary>
	public static bool FitsResolvedPointBudget(AnnotationRenderFrame ink)
	{
		ArgumentNullException.ThrowIfNull(ink);
		// 65,536 points in total across every path of every mark; stops as soon as the running
		// count goes negative.
		int remaining = 65_536;
		for (int m = 0; m < ink.Marks.Count; m++)
		{
			IReadOnlyList<AnnotationPath> paths = ink.Marks[m].Paths;
			for (int p = 0; p < paths.Count; p++) { remaining -= paths[p].Points.Count; if (remaining < 0) return false; }
		}
		return true;
	}
	/// <summary>Shared answer-reveal authority with Native and Web fixed-surface scratch.</summary>
	public static bool RevealAuthorized(AnnotationPlayfulEffect effect, string? preparedKey, bool nextSlide,
		AnnotationBounds? preparedRegion, AnnotationAnswerSourceAuthority? answerAuthority = null)
	{
		ArgumentNullException.ThrowIfNull(effect);
		// Scratch-offs need an underlay key, while crumple and peel effects must not have one.
		if (effect.Kind == AnnotationPlayfulKind.ScratchOff && effect.UnderlayKey is null) return false;
		if (effect.Kind is AnnotationPlayfulKind.Crumple or AnnotationPlayfulKind.PeelCorner && effect.UnderlayKey is not null)
			return false;
		// A keyed effect is refused on the next-slide path; with an authority the key need only be
		// in its map, otherwise it must equal preparedKey ignoring case and the prepared region
		// must have positive size.
		if (effect.UnderlayKey is string source)
		{
			if (nextSlide) return false;
			if (answerAuthority is not null) return answerAuthority.TryGetRegion(source, out _);
			return preparedRegion is { Width: > 0, Height: > 0 } &&
					string.Equals(source, preparedKey, StringComparison.OrdinalIgnoreCase);
		}
		// A source-less scratch is presentation-local Next-edge animation. Admitting it
		// to the no-Next-source boundary would request an ignored Native/Web sample.
		return effect.Kind != AnnotationPlayfulKind.ScratchOff && nextSlide && preparedKey is null;
	}
	/// <summary>
	/// Overlap of two boxes; disjoint boxes yield zero width or height, never negative. Example:
	/// (0,0,10,10) and (5,5,10,10) give (5,5,5,5).
	/// </summary>
	public static AnnotationBounds IntersectBounds(AnnotationBounds a, AnnotationBounds b)
	{
		double x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
		return new AnnotationBounds(x, y, Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - x),
			Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - y));
	}
	public static float MarkScale(AnnotationMark mark, double timestamp, bool reduceMotion)
	{
		ArgumentNullException.ThrowIfNull(mark);
		// Only lifted stamps with motion enabled bounce; everything else stays at scale 1.
		if (mark.Kind != AnnotationMarkKind.Stamp || reduceMotion || mark.LiftedAt <= 0) return 1;
		// Over 0.35 seconds the scale makes one and a half sine cycles around 1, amplitude 0.12
		// decaying linearly. Example: age 1/6 gives 1 + 0.12 × 1 × 5/6 = 1.1; from age 1 on it is
		// 1.
		float age = (float)Math.Clamp((timestamp - mark.LiftedAt) / 0.35, 0, 1);
		return 1f + 0.12f * MathF.Sin(age * MathF.PI * 3f) * (1f - age);
	}
	public static float EffectProgress(AnnotationPlayfulEffect effect, double timestamp, bool reduceMotion)
	{
		ArgumentNullException.ThrowIfNull(effect);
		// Non-finite progress counts as 0 and the value is kept within 0 to 1.
		float anchored = (float)Math.Clamp(double.IsFinite(effect.Progress) ? effect.Progress : 0, 0, 1);
		// Before FinishedAt is set the effect follows its own progress, which reduced motion snaps
		// to 0 or 1.
		if (effect.FinishedAt is not double started) return reduceMotion ? (anchored > 0 ? 1 : 0) : anchored;
		// With reduced motion a finished effect jumps to its end value: 1, or 0 for a peel.
		if (reduceMotion) return effect.Kind != AnnotationPlayfulKind.PeelCorner ? 1 : 0;
		// Duration defaults to 0.6 seconds when non-finite and is kept between 0.001 and 0.6, so
		// the division below never divides by zero.
		double duration = Math.Clamp(double.IsFinite(effect.Duration) ? effect.Duration : 0.6, .001, .6);
		float elapsed = (float)Math.Clamp((timestamp - started) / duration, 0, 1);
		// Crumple runs from 0, peel shrinks from its anchored value to 0, others finish from
		// anchored to 1. Example: anchored 0.4 halfway through gives 0.4 + 0.6 × 0.5 = 0.7.
		return effect.Kind switch
		{
			AnnotationPlayfulKind.Crumple => elapsed,
			AnnotationPlayfulKind.PeelCorner => anchored * (1 - elapsed),
			_ => anchored + (1 - anchored) * elapsed
		};
	}
	/// <summary>The paper tear follows the nearest sampled segment of the retained path.</summary>
	public static double TearEdge(AnnotationPlayfulEffect effect, double x)
	{
		ArgumentNullException.ThrowIfNull(effect);
		AnnotationBounds b = effect.Bounds;
		// An empty path puts the tear across the vertical middle of the bounds.
		if (effect.Path.Count == 0) return b.Y + b.Height / 2;
		double best = double.MaxValue, y = b.Y + b.Height / 2;
		// Stride limits the walk to about 512 segments; 1000 points give stride 2.
		int stride = Math.Max(1, (effect.Path.Count + 511) / 512);
		AnnotationPoint previous = effect.Path[0];
		// The loop runs past the end and clamps the index to the last point, so the final point
		// ends a segment; a single-point path yields one zero-length segment at that point.
		for (int i = stride; i < effect.Path.Count + stride; i += stride)
		{
			AnnotationPoint point = effect.Path[Math.Min(effect.Path.Count - 1, i)];
			double dx = point.X - previous.X;
			// u is where x falls along the segment horizontally, clamped to its ends;
			// near-vertical segments use their start.
			double u = Math.Abs(dx) < .0001 ? 0 : Math.Clamp((x - previous.X) / dx, 0, 1);
			double px = previous.X + dx * u;
			double distance = Math.Abs(x - px);
			// The segment horizontally closest to x wins, the earlier one on ties, and y is
			// interpolated at u.
			if (distance < best) { best = distance; y = previous.Y + (point.Y - previous.Y) * u; }
			previous = point;
		}
		// The result stays within the vertical span of the bounds.
		return Math.Clamp(y, b.Y, b.Y + b.Height);
	}
	public static AnnotationBounds PeelPiece(AnnotationBounds b, int piece, float progress)
	{
		// Splits the width into 64 equal vertical strips; pieces outside 0 to 63 land beyond the
		// bounds.
		double x = b.X + b.Width * piece / 64.0, next = b.X + b.Width * (piece + 1) / 64.0;
		// edge moves left from the right side as progress grows; a strip lifts by how far its
		// center lies right of edge, as a share of the width, capped at progress. Example: width
		// 64 at x 0, progress 0.5 puts edge at 32; strip 63 gets 31.5/64 ≈ 0.49 of the height,
		// strip 31 gets 0.
		double edge = b.X + b.Width * (1 - progress), amount = b.Width <= 0 ? 0 : Math.Clamp(((x + next) / 2 - edge) / b.Width, 0, progress);
		return new(x, b.Y, next - x, b.Height * amount);
	}
	public static AnnotationPaperPiece CrumplePiece(AnnotationBounds b, int piece, float progress)
	{
		// Piece index is row-major in an 8 × 8 grid.
		int column = piece % 8, row = piece / 8;
		AnnotationBounds source = new(b.X + b.Width * column / 8, b.Y + b.Height * row / 8, b.Width / 8, b.Height / 8);
		double centerX = source.X + source.Width / 2, centerY = source.Y + source.Height / 2;
		// lift reaches 1 at progress 0.75; fall starts at 0.65 and reaches 1 at progress 1, so the
		// phases overlap.
		double lift = Math.Clamp(progress / .75, 0, 1), fall = Math.Clamp((progress - .65) / .35, 0, 1);
		// Targets cluster around the center of the bounds, 4 units apart, spanning offsets from
		// -14 to +14.
		double targetX = b.X + b.Width / 2 + (column - 3.5) * 4;
		double targetY = b.Y + b.Height / 2 + (row - 3.5) * 4;
		// Offsets move toward the target with lift, then by one width in x and minus one height in
		// y with fall; scale shrinks to 0.1 at full lift and toward 0.001 as it falls; rotation
		// grows with progress, plus or minus lift × 24 in a checkerboard.
		return new(source, centerX, centerY, (targetX - centerX) * lift + b.Width * fall,
			(targetY - centerY) * lift - b.Height * fall, Math.Max(.001, (1 - lift * .9) * (1 - fall)), progress * 140 + ((column + row) % 2 == 0 ? -1 : 1) * lift * 24);
	}
	public static double MarkOpacity(AnnotationMark mark, double timestamp, bool reduceMotion)
	{
		ArgumentNullException.ThrowIfNull(mark);
		// Non-finite opacity counts as 0.
		double opacity = Math.Clamp(double.IsFinite(mark.Opacity) ? mark.Opacity : 0, 0, 1);
		// Pinned marks and marks not yet lifted keep their opacity.
		if (mark.Pinned || mark.LiftedAt <= 0) return opacity;
		// Fading starts FadeDelay after the lift; a negative delay counts as 0.
		double elapsed = timestamp - mark.LiftedAt - Math.Max(0, mark.FadeDelay);
		if (elapsed < 0) return opacity;
		// Opacity then falls linearly to 0 over FadeDuration, or at once with reduced motion or no
		// duration. Example: opacity 0.8, lifted at 10, delay 1, duration 2, at time 12 gives 0.4.
		return reduceMotion || mark.FadeDuration <= 0 ? 0 : opacity * Math.Clamp(1 - elapsed / mark.FadeDuration, 0, 1);
	}
	/// <summary>
	/// Known stamp names, matched case-sensitively, map to symbols or "Key point"; any other name
	/// is shown as given and null shows a check mark.
	/// </summary>
	public static string StampText(string? stamp) => stamp switch { "tick" => "✓", "cross" => "✗", "star" => "★", "keyPoint" => "Key point", _ => stamp ?? "✓" };
}

/// <summary>
/// One crumple piece: its source cell, the cell center, offset, scale and rotation as CrumplePiece
/// computes them.
/// </summary>
public readonly record struct AnnotationPaperPiece(AnnotationBounds Bounds, double CenterX, double CenterY,
	double OffsetX, double OffsetY, double Scale, double Rotation);
