namespace RALVALIA.Core.Reading;

/// <summary>
/// How far broken stored models take the honest next thing. One kind drives
/// tone, label and the surface that offers the way on; the cause narrows the
/// settings tile inside the same kind and is never consulted for tone or a
/// shown word. Store wins at every site, so no absent-model reason can present
/// as null beside a loadable model and no store recovery wording can follow a
/// load failure.
/// </summary>
public enum IdleModelsKind
{
    /// <summary>No model has ever loaded under this grant: the next thing is reaching a model at all.</summary>
    NeverUsable,

    /// <summary>
    /// A model once loaded and has not this turn: the next thing is going
    /// again. Covers the last load outcome's own fault and the load that is
    /// already failing again, which restating as reaching would teach the
    /// wrong next thing on the second try too.
    /// </summary>
    Failing,
}
