namespace RALVALIA.Core.Setup;

/// <summary>
/// What the first-read page shows: its step and, for the steps that carry one, why the microphone
/// is called for or how the read ended.
/// </summary>
public readonly record struct FirstReadState
{
    /// <summary>
    /// Private inits mean a state can only come from the factories below, so Microphone and Voice
    /// are set only on the steps that carry them.
    /// </summary>
    public FirstReadStep Step { get; private init; }

    public FirstReadMicrophone Microphone { get; private init; }

    public FirstReadVoice Voice { get; private init; }

    /// <summary>
    /// Set only through NowYours; every other step leaves it false.
    /// </summary>
    public bool LicenceCard { get; private init; }

    /// <summary>
    /// Each factory builds a fresh value with its unrelated fields at their defaults: Asking,
    /// None and no licence card.
    /// </summary>
    public static FirstReadState ReadThisAloud => new() { Step = FirstReadStep.ReadThisAloud };

    public static FirstReadState GettingReady => new() { Step = FirstReadStep.GettingReady };

    public static FirstReadState Reading => new() { Step = FirstReadStep.Reading };

    public static FirstReadState Left => new() { Step = FirstReadStep.Left };

    /// <summary>
    /// A Microphone step built this way keeps Voice at None and shows no licence card.
    /// </summary>
    public static FirstReadState AtMicrophone(FirstReadMicrophone microphone)
        => new() { Step = FirstReadStep.Microphone, Microphone = microphone };

    /// <summary>
    /// A NowYours step always keeps Microphone at Asking.
    /// </summary>
    public static FirstReadState NowYours(FirstReadVoice voice, bool licenceCard)
        => new() { Step = FirstReadStep.NowYours, Voice = voice, LicenceCard = licenceCard };
}
