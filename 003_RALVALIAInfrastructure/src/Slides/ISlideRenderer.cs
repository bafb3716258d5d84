/*
 * Callback type that draws a display list onto a Skia canvas at a given scale.
 */
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

public delegate void SlideDrawer(SKCanvas canvas, DisplayList list, float scale);
