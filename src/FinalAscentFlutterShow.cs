/*
 * Makes a character visibly and audibly flap while a flutter is active. On first use, Hear
 * attaches this component to the character; every call then switches it on or off. While on, each
 * physics step pushes the arm bodies up and down in one rhythm and the legs in an offset,
 * alternating kick. It also keeps a looping wing sound positioned at the character. Flapping lets
 * other code ask whether a given character is in that state, and the wing clip is looked up once
 * per process and shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentFlutterShow : MonoBehaviour
    {
        /// <summary>
        /// Flap cycles per second: _phase counts cycles, so sin(_phase·2π) completes 4.5 periods
        /// each second.
        /// </summary>
        private const float Beats = 4.5f;
        /// <summary>
        /// Peak upward and downward acceleration on each arm body; Kick is the same for the leg
        /// bodies.
        /// </summary>
        private const float Swing = 60f;
        private const float Kick = 45f;
        private const string Wings = "worm";
        private const string Spare = "Au_raven_Angyfly";
        /// <summary>
        /// Multiplier applied on top of the character's voice pitch for the wing loop.
        /// </summary>
        private const float Hurry = 1.58f;
        private static AudioClip _wing;
        private static bool _searched;
        private Character _who;
        private Rigidbody[] _wings;
        private Rigidbody[] _kickLeft;
        private Rigidbody[] _kickRight;
        private AudioSource _voice;
        private bool _on;
        private float _phase;

        internal static bool Flapping(Character who)
        {
            if (who == null)
            {
                return false;
            }
            FinalAscentFlutterShow show = who.GetComponent<FinalAscentFlutterShow>();
            return show != null && show._on;
        }

        internal static void Hear(Character who, bool on)
        {
            if (who == null)
            {
                return;
            }
            FinalAscentFlutterShow show = who.GetComponent<FinalAscentFlutterShow>();
            if (show == null)
            {
                // Created on the first call and kept on the character; _who is set only here.
                show = who.gameObject.AddComponent<FinalAscentFlutterShow>();
                show._who = who;
            }
            show._on = on;
            if (on)
            {
                show.Wing(true);
                return;
            }
            // Resetting the phase makes the next flap start from the neutral point of the wave.
            show._phase = 0f;
            show.Wing(false);
        }

        private void FixedUpdate()
        {
            if (!_on || _who == null || _who.refs == null || _who.refs.ragdoll == null)
            {
                return;
            }
            // Rigidbodies are gathered once per component; if no arm body is found the cache is
            // cleared and the lookup repeats next step.
            if (_wings == null)
            {
                _wings = Parts(BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L, BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R);
                _kickLeft = Parts(BodypartType.Knee_L, BodypartType.Foot_L);
                _kickRight = Parts(BodypartType.Knee_R, BodypartType.Foot_R);
                if (_wings.Length == 0)
                {
                    _wings = null;
                    return;
                }
            }
            // Example: at fixedDeltaTime 0.02 the phase advances 0.09 cycles per step; at phase
            // 0.25 the arms get +60, the left leg about +16 (sin(π/2+1.2)·45) and the right leg
            // about −16.
            _phase += Time.fixedDeltaTime * Beats;
            float beat = Mathf.Sin(_phase * Mathf.PI * 2f);
            Push(_wings, beat * Swing);
            Push(_kickLeft, Mathf.Sin(_phase * Mathf.PI * 2f + 1.2f) * Kick);
            // Adding π puts the right leg half a cycle behind the left, so the two legs always
            // push in opposite directions.
            Push(_kickRight, Mathf.Sin(_phase * Mathf.PI * 2f + 1.2f + Mathf.PI) * Kick);
            if (_voice != null)
            {
                // The sound holder is not parented to the character, so it is moved along here
                // each step.
                _voice.transform.position = _who.Center;
            }
        }

        private static void Push(Rigidbody[] parts, float force)
        {
            if (parts == null)
            {
                return;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null)
                {
                    // Acceleration mode ignores each body's mass, so every part gets the same
                    // acceleration.
                    parts[i].AddForce(Vector3.up * force, ForceMode.Acceleration);
                }
            }
        }

        private Rigidbody[] Parts(params BodypartType[] which)
        {
            List<Rigidbody> found = new List<Rigidbody>();
            for (int i = 0; i < which.Length; i++)
            {
                Bodypart part;
                // Parts missing from the ragdoll, or without a rigidbody, are skipped, so the
                // array can be shorter than the request.
                if (_who.refs.ragdoll.partDict.TryGetValue(which[i], out part) && part != null && part.Rig != null)
                {
                    found.Add(part.Rig);
                }
            }
            return found.ToArray();
        }

        private void Wing(bool on)
        {
            // Turning off only stops playback; the AudioSource is kept and reused the next time.
            if (!on)
            {
                if (_voice != null)
                {
                    _voice.Stop();
                }
                return;
            }
            Sounds();
            // If neither clip was found, the flap stays silent and no source is created.
            if (_wing == null || _who == null)
            {
                return;
            }
            if (_voice == null)
            {
                GameObject holder = new GameObject("FA_FlutterVoice");
                _voice = holder.AddComponent<AudioSource>();
                _voice.playOnAwake = false;
                // Fully 3D sound at full level within 2 m, attenuating logarithmically out to 40
                // m, with no Doppler pitch shift.
                _voice.spatialBlend = 1f;
                _voice.rolloffMode = AudioRolloffMode.Logarithmic;
                _voice.minDistance = 2f;
                _voice.maxDistance = 40f;
                _voice.dopplerLevel = 0f;
                _voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _voice.loop = true;
                _voice.clip = _wing;
            }
            _voice.transform.position = _who.Center;
            _voice.pitch = FinalAscentVoicePitch.Like(_who) * Hurry;
            _voice.volume = 0.4f;
            // Restarting from 0 makes every new flap begin at the clip start.
            _voice.time = 0f;
            _voice.Play();
        }

        private void OnDestroy()
        {
            if (_voice != null)
            {
                // The voice holder is a separate scene object, so it is destroyed together with
                // this component.
                Destroy(_voice.gameObject);
            }
        }

        private static void Sounds()
        {
            if (_searched)
            {
                return;
            }
            // Marked before scanning, so the scan runs once per process even if neither clip is
            // found.
            _searched = true;
            AudioClip spare = null;
            foreach (AudioClip one in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (one == null || one.name == null) continue;
                // A case-insensitive match on the primary name ends the search at once; otherwise
                // the first fallback match seen is kept.
                if (string.Equals(one.name, Wings, StringComparison.OrdinalIgnoreCase))
                {
                    _wing = one;
                    Plugin.Log.LogInfo("[FinalAscent] Flutter: 'worm' found.");
                    return;
                }
                if (spare == null && string.Equals(one.name, Spare, StringComparison.OrdinalIgnoreCase))
                {
                    spare = one;
                }
            }
            _wing = spare;
            Plugin.Log.LogInfo(spare != null ? "[FinalAscent] Flutter: 'worm' not loaded, falling back to 'Au_raven_Angyfly'." : "[FinalAscent] Flutter: neither 'worm' nor 'Au_raven_Angyfly' found - staying silent.");
        }
    }
}
