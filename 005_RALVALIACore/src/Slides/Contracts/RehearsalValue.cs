/*
 * Records rehearsal figures for one slide: time spent in fractional seconds, visits, and counts of
 * voice and manual turns.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record RehearsalValue
{
    public string SlideId { get; set; } = "";
    public int SlideNumber { get; set; }
    public string Title { get; set; } = "";
    public double Seconds { get; set; }
    public int Visits { get; set; }
    public int VoiceTurns { get; set; }
    public int ManualTurns { get; set; }
}
