namespace RALVALIA.Presentation.Slides;

/// A reveal cue's value and its label.
public sealed record SlidesRevealEffect(string Value, string Label);

/// One spoken line's words rendered back, at `WordOffset` words into that line.
public sealed record SlidesRevealPhrase(string Phrase, int WordOffset);

/// One object's vocabulary words and center.
public sealed record SlidesRevealObject(string Id, string Words, double X, double Y);
