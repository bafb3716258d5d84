namespace RALVALIA.Core.Setup;

/// <summary>The steps of the first-read page.</summary>
public enum FirstReadStep
{
    /// <summary>The shipped paragraph, offered before the run starts.</summary>
    ReadThisAloud,

    /// <summary>The engine is starting.</summary>
    GettingReady,

    /// <summary>A real attempt is underway: the words follow and the microphone hears the reader.</summary>
    Reading,

    /// <summary>The reader has stopped where they are. Never a failure and never a retry prompt.</summary>
    Left,

    /// <summary>The microphone is called for, with the next move named.</summary>
    Microphone,

    /// <summary>The reader has finished, or chosen to go on.</summary>
    NowYours,
}

/// <summary>Why this step is calling for the microphone.</summary>
public enum FirstReadMicrophone
{
    /// <summary>Nothing is being listened to yet, so nothing is being refused.</summary>
    NotNeeded,

    /// <summary>The permission is off, and turning it back on is this page's own action.</summary>
    PermissionOff,

    /// <summary>Permission is on and nothing is reaching it, so the way to look for one is named.</summary>
    NotHeard,
}

/// <summary>How the invented first read ended.</summary>
public enum FirstReadVoice
{
    /// <summary>The run has not been answered yet.</summary>
    Waiting,

    /// <summary>The paragraph turned for them.</summary>
    HeardYou,

    /// <summary>The reading is theirs now.</summary>
    YoursNow,
}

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
    /// Each factory builds a fresh value with its unrelated fields at their defaults: NotNeeded,
    /// Waiting and no licence card.
    /// </summary>
    public static FirstReadState ReadThisAloud => new() { Step = FirstReadStep.ReadThisAloud };

    public static FirstReadState GettingReady => new() { Step = FirstReadStep.GettingReady };

    public static FirstReadState Reading => new() { Step = FirstReadStep.Reading };

    public static FirstReadState Left => new() { Step = FirstReadStep.Left };

    /// <summary>
    /// A Microphone step built this way keeps Voice at Waiting and shows no licence card.
    /// </summary>
    public static FirstReadState AtMicrophone(FirstReadMicrophone microphone)
        => new() { Step = FirstReadStep.Microphone, Microphone = microphone };

    /// <summary>
    /// A NowYours step always keeps Microphone at NotNeeded.
    /// </summary>
    public static FirstReadState NowYours(FirstReadVoice voice, bool licenceCard)
        => new() { Step = FirstReadStep.NowYours, Voice = voice, LicenceCard = licenceCard };
}
