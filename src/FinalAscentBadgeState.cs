using System;
using BepInEx;

namespace TrueFinalAscent;

/// <summary>
/// Public fields form the saved state.
/// </summary>
[Serializable]
internal sealed class FinalAscentBadgeState
{
	public bool unlocked;
	public float progress;
	public int times;
	public float lap;
	public string unlockedAt = "";
	/// <summary>
	/// Both strings start empty rather than null.
	/// </summary>
	public string seal = "";

	// Runtime-only checks, not public and so not part of the saved state.
	internal bool Ours;
	internal float CheckedAt = -100f;
	internal string[] CheckedFor;
	internal bool Trusted;
	internal string[] SealedFor;
}
