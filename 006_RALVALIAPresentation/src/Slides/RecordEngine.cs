using System.Diagnostics.CodeAnalysis;
using RALVALIA.Engine;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// One thing the engine reports about an attempt to record.
/// </summary>
public abstract record RecordEngineEvent;

/// <summary>The recording has started.</summary>
public sealed record RecordStarted() : RecordEngineEvent;

/// <summary>
/// Starting failed, and why.
/// </summary>
public sealed record RecordStartFailed(RecordProblem Problem) : RecordEngineEvent;

/// <summary>
/// The recording has been asked to stop, and is on its way out.
/// </summary>
public sealed record RecordStopping() : RecordEngineEvent;

/// <summary>
/// The recording lost the camera partway through.
/// </summary>
public sealed record RecordCameraStopped() : RecordEngineEvent;
