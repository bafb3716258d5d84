using System;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The camera bubble's GEOMETRY, in one place.
/// <para>
/// Coordinates are NORMALIZED to the slide frame (CameraBubbleValue). The diameter is a fraction
/// of the frame height, and the circle's bounding square is diameter × frame-height on a side,
/// centered on the center point.
/// </para>
/// </summary>
public static class CameraBubbleGeometry
{
	/// <summary>The width/height ratio of the frame the bubble lives in.</summary>
	public const double FrameAspect = 16d / 9d;

	/// <summary>
	/// The reference height the ring width is written against.
	/// </summary>
	public const double ReferenceHeight = 720;

	/// <summary>RingWidth.</summary>
	public const double RingWidth = 5.0 / ReferenceHeight;

	/// <summary>DiameterMin.</summary>
	public const double DiameterMin = 0.18;

	/// <summary>DiameterMax.</summary>
	public const double DiameterMax = 0.5;

	/// <summary>
	/// The shipped bubble, in the bottom-right corner.
	/// </summary>
	/// <returns>The shipped value.</returns>
	public static CameraBubbleValue Standard() => new()
	{
		CenterX = 0.86875,
		CenterY = 0.7722222222222223,
		Diameter = 0.32222222222222224,
	};

	/// <summary>
	/// The value forced onto the canvas: diameter inside [<see cref="DiameterMin"/>, <see cref="DiameterMax"/>],
	/// the circle and its ring inside the frame, non-finite fields falling back to
	/// the shipped value.
	/// </summary>
	/// <param name="bubble">The bubble to clamp.</param>
	/// <returns>The clamped value.</returns>
	public static CameraBubbleValue Clamped(CameraBubbleValue bubble)
	{
		ArgumentNullException.ThrowIfNull(bubble);
		var standard = Standard();
		// A non-finite diameter falls back to the standard value before clamping. For example, 0.9
		// becomes 0.5 and 0.1 becomes 0.18.
		var diameter = Math.Min(Math.Max(double.IsFinite(bubble.Diameter) ? bubble.Diameter : standard.Diameter, DiameterMin), DiameterMax);
		// The margin covers the ring as well as the disc, so the ring is never cut off at the
		// frame edge. RingWidth is 5/720, about 0.00694.
		var radius = diameter / 2 + RingWidth;
		var yMargin = radius; // the circle is frame-height square
		// The disc's side is measured in frame heights, so in width units it shrinks by 16/9. For
		// a diameter of 0.32222, the y margin is about 0.16806 and the x margin about 0.09453.
		var xMargin = yMargin / FrameAspect; // and squeezed to the frame width by the aspect
		var centerX = double.IsFinite(bubble.CenterX) ? bubble.CenterX : standard.CenterX;
		var centerY = double.IsFinite(bubble.CenterY) ? bubble.CenterY : standard.CenterY;
		return new CameraBubbleValue
		{
			CenterX = Math.Min(Math.Max(centerX, xMargin), 1 - xMargin),
			CenterY = Math.Min(Math.Max(centerY, yMargin), 1 - yMargin),
			Diameter = diameter,
		};
	}

	/// <summary>
	/// The value after a drag to (<paramref name="centerX"/>, <paramref name="centerY"/>):
	/// moved, then clamped.
	/// </summary>
	/// <param name="bubble">The bubble being dragged.</param>
	/// <param name="centerX">Desired center x.</param>
	/// <param name="centerY">Desired center y.</param>
	/// <returns>The clamped value.</returns>
	public static CameraBubbleValue Moved(CameraBubbleValue bubble, double centerX, double centerY)
	{
		ArgumentNullException.ThrowIfNull(bubble);
		// Only the diameter is carried over from the bubble. A non-finite drag target falls back
		// to the standard center, not to the bubble's current position.
		return Clamped(new CameraBubbleValue
		{
			CenterX = centerX,
			CenterY = centerY,
			Diameter = bubble.Diameter,
		});
	}

	/// <summary>
	/// The value after a resize to <paramref name="diameter"/>, clamped.
	/// </summary>
	public static CameraBubbleValue Resized(CameraBubbleValue bubble, double diameter)
	{
		ArgumentNullException.ThrowIfNull(bubble);
		return Clamped(new CameraBubbleValue
		{
			CenterX = bubble.CenterX,
			CenterY = bubble.CenterY,
			Diameter = diameter,
		});
	}

	/// <summary>
	/// Where the disc lands on a canvas <paramref name="frameWidth"/> × <paramref name="frameHeight"/>
	/// in pixels: the bounding square, diameter × frame-height on a side, centered on the center point.
	/// </summary>
	/// <param name="bubble">The bubble value.</param>
	/// <param name="frameWidth">Rendered frame width in pixels.</param>
	/// <param name="frameHeight">Rendered frame height in pixels.</param>
	/// <returns>The pixel rect.</returns>
	public static RectValue Disc(CameraBubbleValue bubble, double frameWidth, double frameHeight)
	{
		ArgumentNullException.ThrowIfNull(bubble);
		// No clamping happens here, so pass a value from Clamped to keep the disc inside the
		// frame. The rect excludes the ring width.
		var side = bubble.Diameter * frameHeight;
		return new RectValue
		{
			X = (bubble.CenterX * frameWidth) - (side / 2),
			Y = (bubble.CenterY * frameHeight) - (side / 2),
			Width = side,
			Height = side,
		};
	}
}
