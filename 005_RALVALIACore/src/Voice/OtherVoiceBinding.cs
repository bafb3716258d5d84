using System;
using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Voice
{
    /// <summary>
    /// Keeps, for as long as it is disposed alongside the session, <see cref="VoiceHub.OtherVoice"/> as
    /// <see cref="ReadingSession.HostFacts"/>' <c>Holding</c>. There is no voice following without a
    /// speaker gate, so this is meaningful exactly when the gate is loaded; it is not constructed
    /// otherwise.
    /// </summary>
    public sealed class OtherVoiceBinding : IDisposable
    {
        private readonly ReadingSession _session;
        private readonly VoiceHub _hub;

        private OtherVoiceBinding(ReadingSession session, VoiceHub hub)
        {
            _session = session;
            _hub = hub;
        }

        public static OtherVoiceBinding Bind(ReadingSession session, VoiceHub hub)
        {
            if (session is null) throw new ArgumentNullException(nameof(session));
            if (hub is null) throw new ArgumentNullException(nameof(hub));

            var binding = new OtherVoiceBinding(session, hub);
            // Subscribes before the first Apply so a change arriving between the two is not
            // missed.
            hub.OtherVoiceChanged += binding.Apply;
            binding.Apply();
            return binding;
        }

        public void Dispose()
        {
            _hub.OtherVoiceChanged -= Apply;

            // Releases the hold on dispose so the session is not left held by a binding that no
            // longer tracks the hub.
            if (_session.HostFacts.Holding)
                _session.HostFacts = _session.HostFacts with { Holding = false };
        }

        private void Apply()
        {
            // Skips the write when nothing changed, avoiding a needless HostFacts replacement.
            if (_session.HostFacts.Holding == _hub.OtherVoice)
                return;

            _session.HostFacts = _session.HostFacts with { Holding = _hub.OtherVoice };
        }
    }
}
