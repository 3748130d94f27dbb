using HarmonyLib;
using UnityEngine;
using static TrueFinalAscent.FinalAscentRoom;
using static TrueFinalAscent.FinalAscentBiomes;
using static TrueFinalAscent.FinalAscentSegments;

namespace TrueFinalAscent;

// Safety net for the fog sphere. When its size stays at or below the closed
// threshold for too long, the fog is forced open so a missed trigger does not
// strand the climb. Also ticks the height fog and the kiln probe.
public class FinalAscentFogWatchdog : MonoBehaviour
{
	const float ClosedSizeThreshold = 60f;
	const float MaxSecondsClosed = 25f;
	float _closedSince = -1f;

	void Update()
	{
		if (!FinalAscent.Active)
		{
			_closedSince = -1f;
			return;
		}

		// The height fog and kiln probe tick every active frame, before the fog sphere checks can
		// return early.
		FinalAscentBuilder.HeightFog.Tick();
		FinalAscentKilnProbe.Tick();

		var fog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
		if (fog == null) return;

		if (fog.currentSize > ClosedSizeThreshold)
		{
			_closedSince = -1f;
			return;
		}

		// The first closed frame only starts the clock; the fog must stay closed for 25 s more.
		if (_closedSince < 0f)
		{
			_closedSince = Time.time;
			return;
		}

		if (Time.time - _closedSince < MaxSecondsClosed) return;
		// The clock is reset, so if the fog closes again it waits another full 25 s before being
		// forced.
		_closedSince = -1f;
		ForceReveal(fog);
	}

	static void ForceReveal(OrbFogHandler fog)
	{
		Plugin.Log.LogWarning($"[FinalAscent] Fog stuck closed for {MaxSecondsClosed:F0}s " +
			$"(currentSize={fog.currentSize:F1}, isMoving={fog.isMoving}, hasArrived={fog.hasArrived}) " +
			"- forcing it open.");

		// The sphere is read by reflection from a private field; if the field is absent, only the
		// handler values are set.
		var sphere = AccessTools.Field(typeof(OrbFogHandler), "sphere")?.GetValue(fog) as FogSphere;
		if (sphere is not null)
		{
			sphere.REVEAL_AMOUNT = 1f;
			sphere.ENABLE = 0f;
		}

		// 800 is far above the 60 threshold, so the next Update sees the fog as open.
		fog.currentSize = 800f;
		fog.hasArrived = true;
		fog.isMoving = false;
	}
}
