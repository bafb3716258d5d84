using System;

namespace RALVALIA.Presentation.Status;

/// <summary>
/// Remembers the tray's last VISIBILITY apply, so a re-evaluation that landed on the same answer
/// is idempotent.
/// <para>
/// The host reapplies visibility only when the answer CHANGES. The latch is armed by the first
/// apply the host makes, so a freshly constructed host still shows the tray it was built to show.
/// </para>
/// </summary>
public struct TrayVisibilityLatch : IEquatable<TrayVisibilityLatch>
{
	/// <summary>
	/// The visibility applied most recently; null until the first apply has happened.
	/// </summary>
	public bool? Applied { get; private set; }

	/// <summary>
	/// Whether <paramref name="visible"/> differs from the last apply — and
	/// records it when it does.
	/// True when the caller should toggle the tray; false when the answer is already applied.
	/// </summary>
	public bool Admit(bool visible)
	{
		// A null Applied never equals true or false, so the first Admit always returns true and
		// arms the latch.
		if (Applied == visible)
			return false;
		// The answer is recorded before the caller applies it. If that apply fails, Reset lets the
		// next Admit try again.
		Applied = visible;
		return true;
	}

	/// <summary>
	/// Forgets the last apply, so the next one toggles whatever it finds there.
	/// </summary>
	public void Reset() => Applied = null;

	/// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
	public readonly bool Equals(TrayVisibilityLatch other) => Applied == other.Applied;

	/// <inheritdoc/>
	public override readonly bool Equals(object? obj) => obj is TrayVisibilityLatch other && Equals(other);

	/// <inheritdoc/>
	public override readonly int GetHashCode() => Applied.GetHashCode();

	/// <summary>Equality.</summary>
	public static bool operator ==(TrayVisibilityLatch left, TrayVisibilityLatch right) => left.Equals(right);

	/// <summary>Inequality.</summary>
	public static bool operator !=(TrayVisibilityLatch left, TrayVisibilityLatch right) => !left.Equals(right);
}
