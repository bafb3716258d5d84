/*
 * Mutable data holder for one build entry: element, effect, trigger, two timing numbers and beat
 * fields, all settable by callers.
 */
#pragma warning disable CS1591

namespace RALVALIA.Core.Slides.Contracts;

#region Deck IR
public class BuildValue
{
    public string? Id { get; set; }
    public string ElementID { get; set; }
    public string Effect { get; set; }
    public string Trigger { get; set; }
    public double Duration { get; set; }
    public double Delay { get; set; }
    /// <summary>
    /// Null means no offset was given, which is distinct from zero.
    /// </summary>
    public int? BeatWordOffset { get; set; }
    public string BeatPhrase { get; set; }
}
#endregion
