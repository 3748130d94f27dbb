using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Keeps the camp's ambience at the camp when weather carves the waiting level.
/// </summary>
/// <remarks>
/// <para>
/// The default start's camp comes from its own prefab: the ambient loops, their
/// emitters, the snow and the heat all live inside it, so the start has its own
/// sound whatever the Biome Tools slot above it does.
/// </para>
/// <para>
/// When none of an instance's own beds reaches the start, the closest one is copied
/// to the camp's holder and played there without spatial falloff, at the level its
/// owners do not already cover.
/// </para>
/// </remarks>
internal static class FinalAscentStartAmbience
{
    /// <summary>
    /// How audible a sound has to already be at the camp for the mod to let it be.
    /// </summary>
    private const float Reach = 0.5f;

    /// <summary>Where the player's ears stand at the camp.</summary>
    private const float Ear = 1.6f;

    /// <summary>
    /// The game's own name part for a background bed: a source whose name holds it is a
    /// bed, and a far-reaching source whose clip's name holds it is one too.
    /// </summary>
    private const string Word = "Ambience";
    private const float WorldReach = 150f;

    /// <summary>
    /// Lends the start's own ambience bed to the camp's holder whenever an instance's is not
    /// already there to be heard. Adds nothing when one is. The announcement names it.
    /// </summary>
    internal static string Lend(ChainInstance place, Transform holder, Vector3 anchor, AudioSource? own)
    {
        // a native bed still playing carries its own volume and rolloff - it is only
        // reported, nothing is lent.
        if (own != null && own.clip != null && own.isActiveAndEnabled)
        {
            // A bed under AudioLoop reports the loop's volume, because that value, not the
            // source's, is the one it sets.
            AudioLoop? loop = own.GetComponent<AudioLoop>();
            float volume = loop != null ? loop.volume : own.volume;
            return $"ambience: own source '{own.name}' ({own.clip.name}, volume {volume:F2}, {Audible(own, anchor + Vector3.up * Ear):F2} "
                + $"audible at the start)";
        }

        return Lend(place, holder, anchor);
    }

    /// <summary>
    /// Lends the instance's own background bed to the camp's holder when none of its
    /// sources reaches the start, and says what it did or decided not to.
    /// </summary>
    internal static string Lend(ChainInstance place, Transform holder, Vector3 anchor)
    {
        List<AudioSource> beds = Beds(place, holder);
        if (beds.Count == 0)
        {
            return "ambience from the character only (block has no bed of its own)";
        }

        // when any bed is active, only the active ones count as candidates.
        if (beds.Exists(one => one.gameObject.activeInHierarchy))
        {
            beds.RemoveAll(one => !one.gameObject.activeInHierarchy);
        }

        Vector3 ear = anchor + Vector3.up * Ear;
        AudioSource? closest = null;
        float best = float.MaxValue;
        float heard = 0f;
        foreach (AudioSource one in beds)
        {
            // The level heard is the loudest single bed, not a sum; the lent copy is the nearest
            // bed, which may not be the loudest.
            heard = Mathf.Max(heard, Audible(one, ear));
            float distance = Vector3.Distance(one.transform.position, ear);
            if (distance < best)
            {
                best = distance;
                closest = one;
            }
        }

        // At 0.5 or more the start already has enough of its own sound, so no copy is added.
        if (heard >= Reach)
        {
            return $"ambience: {beds.Count} bed(s) of its own reach the start (up to {heard:F2})";
        }

        GameObject copy = new("FA_StartBed");
        copy.transform.SetParent(holder, false);
        // closest cannot be null here, because beds is never empty at this point and every
        // distance is below MaxValue.
        copy.AddComponent<FinalAscentStartBed>().Bind(closest!, beds);
        return $"ambience: '{closest!.name}' lent ({best:F0} m away, {heard:F2} audible at the start, {beds.Count} bed(s))";
    }

    /// <summary>Every outdoor background bed the game ships for this instance.</summary>
    private static List<AudioSource> Beds(ChainInstance place, Transform camp)
    {
        List<AudioSource> beds = new();

        // the start's own ground - every looping bed under it that is not part of the camp.
        if (place.Terrain != null)
        {
            foreach (AudioSource one in place.Terrain.GetComponentsInChildren<AudioSource>(true))
            {
                // Beds under the camp holder are skipped so that a copy lent earlier is not taken
                // for a bed of the instance.
                if (one.loop && IsBed(one) && !one.transform.IsChildOf(camp))
                {
                    beds.Add(one);
                }
            }
        }

        // the rest of the outdoors under the instance's own root, by the style's known
        // paths; only for instances that are not from a loaded world.
        IEnumerable<string>? outside = place.Root != null && place.ModId == null
            ? FinalAscentStartStyles.Of(place).OutsideBeds
            : null;
        if (outside != null)
        {
            foreach (string path in outside)
            {
                Transform? node = FinalAscentStartCamp.PathUnder(place.Root!.transform, path);
                AudioSource? one = node != null ? node.GetComponent<AudioSource>() : null;
                // The same source can appear under the terrain and on a style path; Contains keeps
                // it from counting twice.
                if (one != null && !beds.Contains(one))
                {
                    beds.Add(one);
                }
            }
        }

        return beds;
    }

    /// <summary>
    /// Is this one of the game's background ambiances rather than a one-shot?
    /// </summary>
    /// <remarks>
    /// A source whose name holds the word is a bed. Otherwise a source that carries
    /// 150 m or more and whose clip's name holds the word is one too.
    /// </remarks>
    internal static bool IsBed(AudioSource one)
    {
        if (one.name.IndexOf(Word, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        AudioClip? clip = one.clip;
        // The clip-name test applies only to sources that carry 150 m or more, so short one-shots
        // with the word in their clip stay out.
        return one.maxDistance >= WorldReach && clip != null
            && clip.name.IndexOf(Word, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>How loud the unity engine makes a source at a point, ignoring occlusion.</summary>
    internal static float Audible(AudioSource source, Vector3 at)
    {
        return Audible(
            source.rolloffMode,
            source.rolloffMode == AudioRolloffMode.Custom ? source.GetCustomCurve(AudioSourceCurveType.CustomRolloff) : null,
            source.minDistance,
            source.maxDistance,
            source.spatialBlend,
            Vector3.Distance(source.transform.position, at));
    }

    /// <summary>
    /// <see cref="Audible(AudioSource,Vector3)"/> over a source's rolloff settings.
    /// </summary>
    /// <remarks>
    /// The attenuation for the rolloff mode, mixed with the source's spatial blend.
    /// </remarks>
    internal static float Audible(AudioRolloffMode mode, AnimationCurve? curve, float min, float max, float blend, float d)
    {
        // Clamping max and the span keeps the divisions finite when a source has zero or equal
        // distances.
        max = Mathf.Max(max, 0.01f);
        float falloff = mode switch
        {
            AudioRolloffMode.Linear =>
                1f - Mathf.Clamp01((d - min) / Mathf.Max(max - min, 0.01f)),
            AudioRolloffMode.Custom =>
                curve != null && curve.length > 0 ? Mathf.Clamp01(curve.Evaluate(Mathf.Clamp01(d / max))) : 1f,
            _ =>
                d <= min ? 1f : min / Mathf.Min(d, max),
        };
        // A blend of 0 is fully 2D and always 1; a blend of 1 takes the rolloff value as it is.
        return Mathf.Lerp(1f, falloff, Mathf.Clamp01(blend));
    }
}

/// <summary>
/// Plays a copy of another camp's ambience at the camp it arrives into.
/// </summary>
/// <remarks>
/// The copy is flat (no spatial falloff) and fills in what the owners' own sources
/// do not already make audible at the listener; when it starts it takes the owner's
/// position in the clip, so the two meet in phase where they overlap.
/// </remarks>
internal sealed class FinalAscentStartBed : MonoBehaviour
{
    private AudioSource _bed = null!;
    private AudioSource _copy = null!;

    /// <summary>Every source that can be the one an instance sits under.</summary>
    private AudioSource[] _beds = null!;

    /// <summary>The owners' custom rolloff curves, sampled once.</summary>
    private AnimationCurve?[] _curves = null!;

    internal void Bind(AudioSource bed, List<AudioSource> all)
    {
        _bed = bed;
        _beds = all.ToArray();
        // Curves are read once here, so Update does not call GetCustomCurve on every frame.
        _curves = new AnimationCurve?[_beds.Length];
        for (int i = 0; i < _beds.Length; i++)
        {
            AudioSource one = _beds[i];
            _curves[i] = one.rolloffMode == AudioRolloffMode.Custom
                ? one.GetCustomCurve(AudioSourceCurveType.CustomRolloff)
                : null;
        }

        _copy = gameObject.AddComponent<AudioSource>();
        _copy.playOnAwake = false;
        _copy.loop = true;
        _copy.clip = bed.clip;
        _copy.outputAudioMixerGroup = bed.outputAudioMixerGroup;
        _copy.priority = bed.priority;
        _copy.bypassEffects = bed.bypassEffects;
        _copy.bypassListenerEffects = bed.bypassListenerEffects;
        _copy.bypassReverbZones = bed.bypassReverbZones;
        _copy.reverbZoneMix = bed.reverbZoneMix;

        // the copy is flat: the camp answers for the distance.
        _copy.spatialBlend = 0f;
        _copy.dopplerLevel = 0f;
        // It starts silent; Update sets its level on the first frame.
        _copy.volume = 0f;
    }

    /// <summary>Keeps the copy level with the bed, and the bed's moment under the player.</summary>
    private void Update()
    {
        if (_bed == null || _copy == null)
        {
            // When the bed or the copy is destroyed, the holder object goes with it.
            Destroy(gameObject);
            return;
        }

        Vector3 ear = MainCamera.instance != null
            ? MainCamera.instance.transform.position : transform.position;

        // the copy only fills in while the bed is active and the listener is on the near
        // side of it; it plays what the owners' own sources leave unheard.
        float hidden = 0f;
        // Only while the listener is at lower z than the bed, and the bed itself is active, does
        // the copy fill in.
        if (_bed.isActiveAndEnabled && ear.z < _bed.transform.position.z)
        {
            float audible = 0f;
            for (int i = 0; i < _beds.Length; i++)
            {
                AudioSource one = _beds[i];
                if (one != null && one.isActiveAndEnabled)
                {
                    audible = Mathf.Max(audible, FinalAscentStartAmbience.Audible(
                        one.rolloffMode, _curves[i], one.minDistance, one.maxDistance,
                        one.spatialBlend, Vector3.Distance(one.transform.position, ear)));
                }
            }

            // The copy fills only the gap: with the loudest owner at 0.3 audible, the copy plays
            // at 0.7 of the bed's volume.
            hidden = 1f - audible;
        }

        float level = _bed.volume * hidden;

        // the copy sleeps instead of playing at a near-silent level.
        _copy.volume = level;
        _copy.pitch = _bed.pitch;
        if (level > 0.001f)
        {
            if (!_copy.isPlaying)
            {
                // keep it the same clip as the bed.
                if (_copy.clip == null)
                {
                    _copy.clip = _bed.clip;
                }

                if (_copy.clip != null && _copy.clip == _bed.clip && _bed.isPlaying)
                {
                    // Starting from the bed's sample keeps the two in phase; the clamp keeps the
                    // index inside the clip.
                    _copy.timeSamples = Mathf.Clamp(_bed.timeSamples, 0, Mathf.Max(0, _copy.clip.samples - 1));
                }

                _copy.Play();
            }
        }
        else if (_copy.isPlaying)
        {
            // Pause rather than Stop, so a paused copy continues from where it left off when it
            // resumes.
            _copy.Pause();
        }
    }
}
