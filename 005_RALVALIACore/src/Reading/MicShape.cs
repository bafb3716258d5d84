namespace RALVALIA.Core.Reading;

/// <summary>One microphone's input shape, the measure REQ-ASR-014(c) compares across. Equality is the
/// whole duty: device UID, nominal rate and channel count.</summary>
public readonly record struct MicShape(string Uid, double NominalRate, int InputChannels);
