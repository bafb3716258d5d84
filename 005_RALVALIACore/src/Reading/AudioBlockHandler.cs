/*
 * Receives one block of float samples with its format. The span cannot outlive the call, so a
 * handler must copy the samples to keep them.
 */
using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

public delegate void AudioBlockHandler(ReadOnlySpan<float> block, AudioFormat format, long qpcFirstFrame);
