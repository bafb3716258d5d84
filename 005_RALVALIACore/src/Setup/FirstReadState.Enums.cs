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
