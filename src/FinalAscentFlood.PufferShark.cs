/*
 * Runs two effects for the flood: the puffer's ink cloud and spook sound, and a shark that one
 * peer simulates for the whole room. The cloud is a single particle system, built on first use by
 * CloudSystem. CloudPuff adds particles to it, and RetintCloud recolours the particles already
 * alive when the above flag changes. Each puff sound plays on one of three pop voices and one of
 * three hiss voices in turn, muffled by a low-pass cutoff that follows Under. Shark() first tells
 * the room this peer can hear the shark, then hands the shark over or takes it over as hosting
 * changes, serves the tool request, simulates on the host, and finally draws on every peer. The
 * host rolls roughly once a minute for a shark in the tide box holding the most living players; if
 * nobody swims yet it arms and waits for a five-second swimmer.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        // ---- the puffer's breath - the ink cloud it lets go at a sudden fright ----

        private static void CloudPuff(ParticleSystem ps, PuffCloud cloud, Vector3 at, Vector3 velocity,
            float size, float life, Color tint, bool above, Color water)
        {
            // Under water the particle keeps the given tint; above, its colour comes from how far
            // the emit point sits below cloud.Top, so deeper puffs show fainter.
            var emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = velocity,
                startSize = size,
                startLifetime = life,
                startColor = above ? CloudFromAbove(tint, cloud.Top - at.y, water) : tint
            };
            // Emits exactly one particle with these overrides; a fuller cloud needs repeated
            // calls.
            ps.Emit(emit, 1);
        }

        // Seen from above the surface the ink fades into the water's body colour with depth.
        private static Color CloudFromAbove(Color under, float depth, Color water)
        {
            // A fixed 35% of the water body colour is mixed into the ink.
            Color seen = Color.Lerp(under, water, 0.35f);
            // Alpha decays exponentially with depth: at a depth equal to PuffCloudClarity about
            // 37% (e^-1) remains, and Max(0, ...) keeps full alpha at or above the top.
            seen.a = under.a * Mathf.Exp(-Mathf.Max(0f, depth) / PuffCloudClarity);
            return seen;
        }

        /// <summary>
        /// Converts every live particle between the below-water look and the above-water look, and
        /// records the current look in _puffCloudAbove.
        /// </summary>
        private void RetintCloud(bool above)
        {
            _puffCloudAbove = above;
            int count = _puffCloud.particleCount;
            // The scratch buffer is only reallocated, at maxParticles size, when it is missing or
            // smaller than the live count, so repeated calls reuse it.
            if (_puffCloudParts == null || _puffCloudParts.Length < count)
                _puffCloudParts = new ParticleSystem.Particle[_puffCloud.main.maxParticles];
            // GetParticles returns how many it actually copied, and only that many are processed
            // and written back.
            count = _puffCloud.GetParticles(_puffCloudParts);
            Color water = TideHue().Body;
            for (int i = 0; i < count; i++)
            {
                Color now = _puffCloudParts[i].startColor;
                // Depth is measured from the shared _puffCloudTop, not from the top of the
                // PuffCloud a particle came from.
                float depth = _puffCloudTop - _puffCloudParts[i].position.y;
                float clarity = Mathf.Exp(-Mathf.Max(0f, depth) / PuffCloudClarity);
                // RGB is always reset to PuffCloudColor. Going below, the stored alpha is divided
                // by clarity to undo the above-water fade, then capped at PuffCloudColor.a; with
                // clarity 0.5 and alpha 0.3 this gives 0.6 before the cap. Max(0.001) stops deep
                // particles from dividing by near zero. Going above, the stored alpha is taken as
                // the underwater one.
                var under = new Color(PuffCloudColor.r, PuffCloudColor.g, PuffCloudColor.b,
                    above ? now.a : Mathf.Min(PuffCloudColor.a, now.a / Mathf.Max(0.001f, clarity)));
                _puffCloudParts[i].startColor = above ? CloudFromAbove(under, depth, water) : under;
            }
            // Writes back exactly the count read, so particles born in between are not cut.
            _puffCloud.SetParticles(_puffCloudParts, count);
        }

        /// <summary>
        /// Built once and cached. It returns null while _sprayShader is not loaded, so callers have
        /// to handle a missing system.
        /// </summary>
        private ParticleSystem CloudSystem()
        {
            if (_puffCloud != null)
                return _puffCloud;
            if (_sprayShader == null)
                return null;

            _puffCloudLook = new Material(_sprayShader) { name = "FA_PufferCloud" };
            Lend(_puffCloudLook, NoiseId, "_SeaNoise");
            // Queue 3500 is later than Unity's default transparent queue of 3000, so the ink draws
            // after ordinary transparent geometry.
            _puffCloudLook.renderQueue = 3500;
            _puffCloud = Particles("FA_PufferCloud", _puffCloudLook, 512, 0f, ParticleSystemRenderMode.Billboard);
            Fade(_puffCloud, 0.12f);

            var size = _puffCloud.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.7 to 1.4 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));

            var limit = _puffCloud.limitVelocityOverLifetime;
            // With a limit of 100 and no dampening, drag 2.5 is what actually slows the puffs.
            // Because drag is not scaled by size or speed, every puff decelerates at the same
            // rate.
            limit.enabled = true;
            limit.limit = 100f;
            limit.dampen = 0f;
            limit.drag = 2.5f;
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = false;
            return _puffCloud;
        }

        // ---- the spook sound ----

        // First puffs of a run load the pop clips, then the hiss clips.
        private void WarmPuffSounds()
        {
            // _puffWarm goes 0 to 1 to 2: the first call looks up the pop list, the second the
            // hiss list, and later calls do nothing until ResetPuffers sets it back to 0.
            if (_puffWarm >= 2)
                return;
            PuffClip(_puffWarm++ == 0 ? PuffPopSounds : PuffHissSounds, out _);
        }

        /// <summary>
        /// Returns the first clip in list order that the larder resolves, with its position in
        /// index; when none resolves it returns null with index -1.
        /// </summary>
        private static AudioClip PuffClip(string[] names, out int index)
        {
            for (index = 0; index < names.Length; index++)
            {
                AudioClip clip = FinalAscentLarder.Sound(names[index]);
                if (clip != null)
                    return clip;
            }
            index = -1;
            return null;
        }

        private void PuffVoices()
        {
            // A non-null _puffPop marks all four arrays as built, because they are filled
            // together; ResetPuffers relies on this when it indexes _puffHiss.
            if (_puffPop != null)
                return;
            _puffPop = new AudioSource[3];
            _puffHiss = new AudioSource[3];
            _puffPopDull = new AudioLowPassFilter[3];
            _puffHissDull = new AudioLowPassFilter[3];
            for (int i = 0; i < 3; i++)
            {
                _puffPop[i] = PuffVoice("FA_PufferPop" + i, out _puffPopDull[i]);
                _puffHiss[i] = PuffVoice("FA_PufferHiss" + i, out _puffHissDull[i]);
            }
        }

        private AudioSource PuffVoice(string name, out AudioLowPassFilter dull)
        {
            // Each voice sits on its own child object, so it can be moved to a puff's position
            // independently.
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource voice = go.AddComponent<AudioSource>();
            // Fully 3D, logarithmic falloff between 2 and 40 units, and no Doppler shift. The
            // filter starts at the wet cutoff until PuffSound sets it.
            voice.spatialBlend = 1f;
            voice.playOnAwake = false;
            voice.rolloffMode = AudioRolloffMode.Logarithmic;
            voice.minDistance = 2f;
            voice.maxDistance = 40f;
            voice.dopplerLevel = 0f;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            dull = go.AddComponent<AudioLowPassFilter>();
            dull.cutoffFrequency = PuffCutWet;
            return voice;
        }

        private void PuffSound(Vector3 at, bool pop)
        {
            PuffVoices();
            // Lerp clamps its blend, so Under 0 gives PuffCutDry and Under 1 or more gives
            // PuffCutWet.
            float cut = Mathf.Lerp(PuffCutDry, PuffCutWet, Under);

            int popIndex = -1;
            AudioClip popClip = pop ? PuffClip(PuffPopSounds, out popIndex) : null;
            if (popClip != null)
            {
                // Round robin over the three pop voices (0, 1, 2, 0), so up to three pops can ring
                // at once without cutting each other off.
                int v = _puffVoice;
                _puffVoice = (_puffVoice + 1) % 3;
                AudioSource voice = _puffPop[v];
                voice.transform.position = at;
                // The last entry of PuffPopSounds plays at 1.6 and the others at PuffPopPitch; it
                // is only reached when every earlier name failed to load. Each play adds ±0.1 of
                // random pitch.
                voice.pitch = (popIndex == PuffPopSounds.Length - 1 ? 1.6f : PuffPopPitch) + Random.Range(-0.1f, 0.1f);
                _puffPopDull[v].cutoffFrequency = cut;
                voice.PlayOneShot(popClip, 1f);
            }

            // The hiss plays on every call, with or without a pop, at a quiet volume of 0.06
            // through its own round robin.
            AudioClip hissClip = PuffClip(PuffHissSounds, out _);
            if (hissClip != null)
            {
                int v = _puffHissVoice;
                _puffHissVoice = (_puffHissVoice + 1) % 3;
                AudioSource voice = _puffHiss[v];
                voice.transform.position = at;
                voice.pitch = 1.3f + Random.Range(-0.1f, 0.1f);
                _puffHissDull[v].cutoffFrequency = cut;
                voice.PlayOneShot(hissClip, 0.06f);
            }
        }

        /// <summary>
        /// Clears puffer state. The cloud object and its material are destroyed so that CloudSystem
        /// rebuilds them, while the six voices are only stopped and kept.
        /// </summary>
        private void ResetPuffers()
        {
            _puffs.Clear();
            _clouds.Clear();
            _puffGate.Clear();
            _puffForce = false;
            _puffWarm = 0;
            if (_puffCloud != null)
                Destroy(_puffCloud.gameObject);
            _puffCloud = null;
            if (_puffCloudLook != null)
                Destroy(_puffCloudLook);
            _puffCloudLook = null;
            if (_puffPop != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (_puffPop[i] != null)
                        _puffPop[i].Stop();
                    if (_puffHiss[i] != null)
                        _puffHiss[i].Stop();
                }
            }
        }

        // ---- the shark ----

        // Offline, or the master client: the one peer that runs the shark.
        private static bool SharkHosting => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// The order matters. Hand-over and take-over settle _sharkMode before the tool reads it,
        /// and drawing comes last so it shows this call's state on every peer.
        /// </summary>
        private void Shark()
        {
            SharkCapability();
            WarmSharkSounds();
            bool hosting = SharkHosting;
            // A mode other than None means this peer simulates a shark. _sharkHeard is the shark
            // last received from the host.
            if (!hosting && _sharkMode != SharkMode.None)
                HandOverShark();
            else if (hosting && _sharkMode == SharkMode.None && _sharkHeard != SharkMode.None)
                TakeOverShark();
            SharkTool(hosting);
            if (hosting)
                HostShark();
            DrawShark(hosting);
        }

        // We stopped hosting: keep our shark as the heard one so the draw goes on.
        private void HandOverShark()
        {
            // The shark we simulated becomes the heard one, so the draw carries on without a jump.
            _sharkHeard = _sharkMode;
            _sharkHeardPlace = _sharkPlace;
            _sharkHeardPos = _sharkPos;
            // Velocity is rebuilt from the heading with a speed floor of 0.1, so even a stopped
            // shark keeps a direction.
            _sharkHeardVel = SharkHeading() * Mathf.Max(_sharkSpeed, 0.1f);
            _sharkHeardAt = Time.time;
            _sharkDrawPos = _sharkPos;
            _sharkDrawDir = SharkHeading();
            _sharkMode = SharkMode.None;
            _sharkPlace = -1;
            _sharkPrey = null;
            // -1 makes HostShark schedule a fresh roll if this peer becomes host again.
            _sharkRollAt = -1f;
        }

        // We became the host: pick up the old host's shark and send it out.
        private void TakeOverShark()
        {
            // Place and velocity are read before the heard state is cleared.
            int place = _sharkHeardPlace;
            Vector3 vel = _sharkHeardVel;
            _sharkHeard = SharkMode.None;
            _sharkPlace = place;
            _sharkPrey = null;
            _sharkEyed = null;
            _sharkEyeAt.Clear();
            _sharkIgnore.Clear();
            _sharkSent = SharkMode.None;

            int index = IndexOf(place);
            if (index < 0 || !SharkGround(place))
            {
                EndShark(true, "taken over without its tide box");
                return;
            }

            // Position resumes from what this peer was drawing. Direction comes from the flattened
            // heard velocity, else the drawn direction, else world forward; a purely vertical (0,
            // 3, 0) velocity falls through to the drawn direction.
            _sharkPos = _sharkDrawPos;
            var flatVel = new Vector3(vel.x, 0f, vel.z);
            var flatDraw = new Vector3(_sharkDrawDir.x, 0f, _sharkDrawDir.z);
            _sharkDir = flatVel.sqrMagnitude > 0.0001f ? flatVel.normalized
                : flatDraw.sqrMagnitude > 0.0001f ? flatDraw.normalized
                : Vector3.forward;
            _sharkSteer = _sharkDir;
            _sharkSpeed = Mathf.Max(vel.magnitude, 0.1f);
            _sharkVy = 0f;
            // The group centre is taken from the players in the box, or the shark's own position
            // when the box is empty. SharkTo(Out) then sends an inherited shark away.
            _sharkGroup = GroupIn(_boxes[index], out Vector3 centre) ? centre : _sharkPos;
            _sharkUntil = float.MaxValue;
            _sharkLonelySince = -1f;
            SharkTo(SharkMode.Out);
            Plugin.Log.LogInfo($"{Tag} Shark: taken over from the old host at chain place {place}, sent out.");
            // Announces the outgoing shark to the room at once.
            SendShark(true, 0);
        }

        /// <summary>
        /// The shared batch is released only when release is true.
        /// </summary>
        private void ResetShark(bool release)
        {
            _sharkMode = SharkMode.None;
            _sharkHeard = SharkMode.None;
            _sharkPlace = -1;
            _sharkHeardPlace = -1;
            _sharkPrey = null;
            _sharkEyed = null;
            _sharkEyeAt.Clear();
            _sharkIgnore.Clear();
            _sharkRollAt = -1f;
            _sharkArmed = false;
            _sharkWetSince.Clear();
            _sharkSent = SharkMode.None;
            _sharkLay = null;
            _sharkWarm = 0;
            // int.MinValue matches no place, so the next barred place is logged again.
            _sharkBarLogged = int.MinValue;
            if (release && _sharkBatch != null)
                _sharkBatch.Release();
        }

        // Tells the room, once per room, that this peer can hear the shark.
        private static void SharkCapability()
        {
            // Outside a room the remembered name is cleared, so rejoining even the same room sets
            // the property again.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null)
            {
                _sharkCapRoom = null;
                return;
            }
            // The property is set once per room name.
            if (_sharkCapRoom == PhotonNetwork.CurrentRoom.Name)
                return;
            _sharkCapRoom = PhotonNetwork.CurrentRoom.Name;
            var props = new Hashtable();
            props.Add(SharkCapKey, true);
            PhotonNetwork.LocalPlayer.SetCustomProperties(props);
        }

        /// <summary>
        /// The local player always counts as capable. A remote player counts only if its custom
        /// property holds the bool true.
        /// </summary>
        private static bool SharkCapable(Player one)
        {
            if (one == null)
                return false;
            if (one.IsLocal)
                return true;
            return one.CustomProperties != null
                && one.CustomProperties.TryGetValue(SharkCapKey, out object value)
                && value is bool capable && capable;
        }

        private static bool SharkCapable(Character who)
        {
            // Offline, or for the local character, the answer is always true; a remote character
            // depends on its view owner's property.
            if (!PhotonNetwork.InRoom || who.IsLocal)
                return true;
            PhotonView view = who.photonView;
            return view != null && SharkCapable(view.Owner);
        }

        private void SharkTool(bool hosting)
        {
            // A tool request toggles the shark: an existing one is sent out, otherwise one spawns
            // at once in the busiest tide box, without a roll.
            if (!Asked(FloodTool.Shark))
                return;
            if (!hosting)
            {
                Plugin.Log.LogInfo(Tag + " Tool: only the host spawns a shark.");
                return;
            }
            if (_sharkMode != SharkMode.None)
            {
                Plugin.Log.LogInfo(Tag + " Tool: the shark leaves.");
                SharkTo(SharkMode.Out);
                return;
            }
            if (!SharkGroup(out int box, out Vector3 centre))
            {
                Plugin.Log.LogInfo(Tag + " Tool: no shark - no living player stands in a Flat Shore tide box.");
                return;
            }
            if (SharkBarred(_boxes[box].Place))
            {
                Plugin.Log.LogInfo($"{Tag} Tool: no shark - chain place {_boxes[box].Place} is JellyHell.");
                return;
            }
            Plugin.Log.LogInfo(Tag + " Tool: shark spawned.");
            SpawnShark(box, centre);
        }

        /// <summary>
        /// With no shark, the host either waits on an armed shark or runs the roll timer. Otherwise
        /// it simulates the live one.
        /// </summary>
        private void HostShark()
        {
            float now = Time.time;
            if (_sharkMode == SharkMode.None)
            {
                if (_sharkArmed)
                {
                    WaitForSwimmer(now);
                    return;
                }
                // The first call only schedules a roll 50–70 s ahead.
                if (_sharkRollAt < 0f)
                {
                    _sharkRollAt = now + Random.Range(50f, 70f);
                    return;
                }
                if (now < _sharkRollAt)
                    return;
                // The next roll is scheduled before the calm and group checks, so a failed check
                // costs a full period.
                _sharkRollAt = now + Random.Range(50f, 70f);

                if (!SharkCalm() || !SharkGroup(out int box, out Vector3 centre))
                    return;
                int place = _boxes[box].Place;
                if (SharkBarred(place))
                {
                    // Logs a barred place once, until a different place gets logged.
                    if (_sharkBarLogged != place)
                    {
                        _sharkBarLogged = place;
                        Plugin.Log.LogInfo($"{Tag} Shark: no rolls at chain place {place} - JellyHell has no shark.");
                    }
                    return;
                }

                float roll = Random.value;
                Plugin.Log.LogInfo($"{Tag} Shark: rolled {roll:0.00} (needs < {0.1f:0.00}) at chain place {place}.");
                // 10% chance. If someone already swims in any allowed box, the shark spawns there,
                // aimed at that box's players or else at the busiest group's centre; otherwise the
                // shark is armed.
                if (roll < 0.1f)
                {
                    if (AnySwimmer(out int swimBox))
                    {
                        SpawnShark(swimBox, GroupIn(_boxes[swimBox], out Vector3 group) ? group : centre);
                        return;
                    }
                    _sharkArmed = true;
                    _sharkWetSince.Clear();
                    Plugin.Log.LogInfo($"{Tag} Shark: rolled while nobody swims - waits for {5f:0} s in the water.");
                }
                return;
            }

            // The shark ends if its box is gone or its place has no shore layout. ThinkShark may
            // also end it, and the step is capped at 0.1 s so a long frame cannot jump it far.
            int index = IndexOf(_sharkPlace);
            if (index < 0 || !SharkGround(_sharkPlace))
            {
                EndShark(false, "its tide box is gone");
                return;
            }
            TideBox tide = _boxes[index];
            float level = LevelOf(tide.Floor);
            ThinkShark(now, tide, level);
            if (_sharkMode == SharkMode.None)
                return;
            MoveShark(now, Mathf.Min(Time.deltaTime, 0.1f), tide, level);
            NoteTarget(now);
            SendShark(false, 0);
        }

        // A new target: its player (and anyone spectating it) hears the shark pick them.
        private void NoteTarget(float now)
        {
            // Acts only when the prey changes. The change is recorded even when the checks below
            // announce nothing.
            if (_sharkPrey == _sharkEyed)
                return;
            _sharkEyed = _sharkPrey;
            PhotonView prey = _sharkPrey != null ? _sharkPrey.photonView : null;
            if (prey == null || (_sharkMode != SharkMode.Hunt && _sharkMode != SharkMode.In))
                return;
            // Per-player cooldown: a player picked again within 8 s hears nothing new.
            if (_sharkEyeAt.TryGetValue(prey.ViewID, out float last) && now - last < 8f)
                return;
            _sharkEyeAt[prey.ViewID] = now;

            Character local = Character.localCharacter;
            PhotonView sender = local != null && local.refs != null ? local.refs.view : null;
            foreach (Character one in Character.AllCharacters)
            {
                // Listeners are the prey itself and any ghost whose m_target is the prey.
                bool watches = one == _sharkPrey
                    || (one != null && one.Ghost != null && one.Ghost.m_target == _sharkPrey);
                PhotonView view = watches ? one.photonView : null;
                if (view == null)
                    continue;
                // The local listener plays the sound directly. Remote listeners get the RPC
                // through the local character's view, and only if they can hear the shark.
                if (one.IsLocal)
                    SharkEye();
                else if (sender != null && view.Owner != null && SharkCapable(view.Owner))
                    sender.RPC(SharkEyeRpc, view.Owner);
            }
        }

        /// <summary>
        /// Entry point for a received RPC; it does nothing when no instance exists.
        /// </summary>
        internal static void HearSharkEye()
        {
            if (_instance != null)
                _instance.SharkEye();
        }

        private void SharkEye()
        {
            SharkVoices();
            _sharkFlat.pitch = 1f;
            SharkPlay(_sharkFlat, SharkSound(SharkEyeSounds), 0.9f, "target");
        }

        private bool SharkCalm()
        {
            // Rolls happen only in a run with no weather, an unfrozen tide with a small drop, no
            // rest pause and no building going on.
            return !_weather && !TideFrozen && _tideDrop <= FoamFrozen && !FinalAscentRestPause.Paused
                && !FinalAscentBuilder.Building && FinalAscentPlace.InRun();
        }

        private static bool Living(Character one)
        {
            return one != null && one.data != null && !one.data.dead && !one.isBot && !one.isScoutmaster
                && one.refs != null;
        }

        // The tide box with the most living players in it, and their centre.
        private bool SharkGroup(out int box, out Vector3 centre)
        {
            // Ties keep the earlier box because the count must beat best strictly. With no living
            // player in any box the result is -1 and false.
            box = -1;
            centre = Vector3.zero;
            int best = 0;
            for (int i = 0; i < _boxes.Count; i++)
            {
                int count = 0;
                Vector3 sum = Vector3.zero;
                foreach (Character one in Character.AllCharacters)
                {
                    if (Living(one) && _boxes[i].Holds(one.Center, 0f))
                    {
                        count++;
                        sum += one.Center;
                    }
                }
                if (count > best)
                {
                    best = count;
                    box = i;
                    centre = sum / count;
                }
            }
            return box >= 0;
        }

        private bool AnySwimmer(out int box)
        {
            // Returns the first allowed box, in list order, that holds prey.
            for (box = 0; box < _boxes.Count; box++)
            {
                TideBox tide = _boxes[box];
                if (SharkBarred(tide.Place))
                    continue;
                float level = LevelOf(tide.Floor);
                foreach (Character one in Character.AllCharacters)
                {
                    if (Prey(one, tide, level))
                        return true;
                }
            }
            box = -1;
            return false;
        }

        // An armed shark comes once someone has swum for five seconds.
        private void WaitForSwimmer(float now)
        {
            // If no living player is in any box, the armed shark is dropped and the roll timer
            // restarts.
            if (!SharkGroup(out _, out _))
            {
                Plugin.Log.LogInfo(Tag + " Shark: armed shark dropped - nobody left in the tide water.");
                _sharkArmed = false;
                _sharkWetSince.Clear();
                _sharkRollAt = now + Random.Range(50f, 70f);
                return;
            }
            if (!SharkCalm())
            {
                // Outside calm conditions every swim timer starts over.
                _sharkWetSince.Clear();
                return;
            }

            // _sharkDry starts as every tracked swimmer, and anyone seen still wet is struck off.
            // The rest have left the water and are forgotten, so their five seconds restart.
            _sharkDry.Clear();
            _sharkDry.AddRange(_sharkWetSince.Keys);
            for (int i = 0; i < _boxes.Count; i++)
            {
                TideBox tide = _boxes[i];
                if (SharkBarred(tide.Place))
                    continue;
                float level = LevelOf(tide.Floor);
                foreach (Character one in Character.AllCharacters)
                {
                    if (!Prey(one, tide, level))
                        continue;
                    int id = one.photonView.ViewID;
                    _sharkDry.Remove(id);
                    if (!_sharkWetSince.TryGetValue(id, out float since))
                    {
                        // Someone entering at t=100 brings the shark on the first call at or after
                        // t=105.
                        _sharkWetSince[id] = now;
                    }
                    else if (now - since >= 5f)
                    {
                        Plugin.Log.LogInfo($"{Tag} Shark: {one.characterName} swam {5f:0} s - the armed shark comes.");
                        _sharkArmed = false;
                        _sharkWetSince.Clear();
                        _sharkRollAt = now + Random.Range(50f, 70f);
                        SpawnShark(i, GroupIn(tide, out Vector3 group) ? group : one.Center);
                        return;
                    }
                }
            }
            foreach (int id in _sharkDry)
                _sharkWetSince.Remove(id);
        }

        private static bool GroupIn(TideBox box, out Vector3 centre)
        {
            // Averages the living players inside the box; returns false with a zero centre when
            // there are none.
            centre = Vector3.zero;
            int count = 0;
            foreach (Character one in Character.AllCharacters)
            {
                if (Living(one) && box.Holds(one.Center, 0f))
                {
                    count++;
                    centre += one.Center;
                }
            }
            if (count > 0)
                centre /= count;
            return count > 0;
        }

        // Loads the shore layout of a chain place; false where it has none.
        private bool SharkGround(int place)
        {
            // Side effect: sets _sharkLay and _sharkOrigin, which the floor and canyon helpers
            // below read. An out-of-range place returns false and leaves them unchanged.
            List<ChainInstance> instances = FinalAscentChain.Instances;
            if (place < 0 || place >= instances.Count)
                return false;
            _sharkLay = FinalAscentShoreFlat.LayoutFor(instances[place]);
            _sharkOrigin = instances[place].Offset;
            return _sharkLay != null;
        }

        private float SharkFloorAt(float x, float z)
        {
            // World x and z are made layout-local by subtracting the origin, and the origin's y is
            // added back to the layout height.
            return _sharkOrigin.y + FinalAscentShoreFlat.Height(_sharkLay, x - _sharkOrigin.x, z - _sharkOrigin.z);
        }

        private float SharkDecorAt(float x, float z)
        {
            return _sharkOrigin.y + FinalAscentShoreFlat.FloorDecorTop(_sharkLay, x - _sharkOrigin.x, z - _sharkOrigin.z);
        }

        private float SharkCanyonLow(float x, float z)
        {
            FinalAscentShoreFlat.Canyon canyon = _sharkLay != null ? _sharkLay.Canyon : null;
            // Without a canyon the floor is negative infinity, so no depth is ever limited by it.
            if (canyon == null)
                return float.NegativeInfinity;
            return _sharkOrigin.y + FinalAscentShoreFlat.CanyonSharkLow(canyon, x - _sharkOrigin.x, z - _sharkOrigin.z);
        }

        private Vector3 SharkLurkEdge(Vector3 goal)
        {
            FinalAscentShoreFlat.Canyon canyon = _sharkLay != null ? _sharkLay.Canyon : null;
            if (canyon == null)
                return goal;
            // Only z is moved onto the canyon lurk line; x and y stay as given.
            goal.z = _sharkOrigin.z + FinalAscentShoreFlat.CanyonSharkLurkZ(canyon, goal.x - _sharkOrigin.x, goal.z - _sharkOrigin.z);
            return goal;
        }

        private bool SharkDeep(Character one)
        {
            FinalAscentShoreFlat.Canyon canyon = _sharkLay != null ? _sharkLay.Canyon : null;
            if (canyon == null || one == null)
                return false;
            Vector3 local = one.Center - _sharkOrigin;
            // True when the character is inside the canyon (negative distance) and below
            // CanyonColdY + 2 in layout space.
            return FinalAscentShoreFlat.CanyonD(canyon, local.x, local.z) < 0f
                && local.y < FinalAscentShoreFlat.CanyonColdY + 2f;
        }

        // The highest the shark swims under the level.
        private static float SharkCeiling(float level)
        {
            // A frozen tide keeps the shark a little deeper: 0.9 instead of 0.692 below the level.
            return TideFrozen ? level - 0.9f : level - 0.692f;
        }

        private static bool SharkBarred(int place)
        {
            return JellyHellAt(place);
        }

        // Spawns at a side edge of the box, in water at least 2.1 u deep.
        private void SpawnShark(int index, Vector3 centre)
        {
            // Disarms first, so even a spawn that fails leaves nothing armed.
            _sharkArmed = false;
            TideBox tide = _boxes[index];
            if (SharkBarred(tide.Place) || !SharkGround(tide.Place))
                return;

            float level = LevelOf(tide.Floor);
            float mid = 0.5f * (tide.X.x + tide.X.y);
            // A group more than 2 u right of the box middle puts the shark at the right edge, more
            // than 2 u left at the left edge; in between, a coin decides.
            int side = centre.x > mid + 2f ? 1
                : centre.x < mid - 2f ? -1
                : Random.value < 0.5f ? -1 : 1;

            bool deep = false;
            float x = 0f;
            float z = 0f;
            // Five tries on the chosen side, then five on the other, 6 u in from the edge. Each
            // try takes a random z within ±30 of the centre, clamped 10 u inside the box ends, and
            // needs at least 2.1 u of water. With X = (0, 100) and centre.x 70, the first tries
            // use x = 94 and the later ones x = 6.
            for (int i = 0; i < 10 && !deep; i++)
            {
                x = (i < 5 ? side : -side) > 0 ? tide.X.y - 6f : tide.X.x + 6f;
                z = Mathf.Clamp(centre.z + Random.Range(-30f, 30f), tide.Z.x + 10f, tide.Z.y - 10f);
                deep = level - SharkFloorAt(x, z) >= 2.1f;
            }
            if (!deep)
            {
                Plugin.Log.LogInfo($"{Tag} Shark: no deep water at the side edges of chain place {tide.Place} - none spawned.");
                return;
            }

            _sharkPlace = tide.Place;
            // Starts just under the surface, heading flat toward the group at speed 6.
            _sharkPos = new Vector3(x, SharkCeiling(level), z);
            Vector3 toGroup = centre - _sharkPos;
            toGroup.y = 0f;
            _sharkDir = toGroup.sqrMagnitude > FoamFrozen ? toGroup.normalized : Vector3.forward;
            _sharkSteer = _sharkDir;
            _sharkSpeed = 6f;
            _sharkVy = 0f;
            _sharkGroup = centre;
            _sharkUntil = float.MaxValue;
            _sharkLonelySince = -1f;
            _sharkPrey = null;
            _sharkPreyAt = 0f;
            _sharkEyed = null;
            _sharkEyeAt.Clear();
            _sharkIgnore.Clear();
            // Random circling direction for later lurking.
            _sharkLurkTurn = Random.value < 0.5f ? -1f : 1f;
            _sharkSent = SharkMode.None;
            SharkTo(SharkMode.In);
            _sharkDrawPos = _sharkPos;
            _sharkDrawDir = _sharkDir;
            Plugin.Log.LogInfo($"{Tag} Shark: spawned at chain place {tide.Place}, x {x:0} z {z:0}, {Vector3.Distance(_sharkPos, centre):0} u from the group.");
            SharkWarn(tide.Place);
            SendShark(true, 0);
        }

        /// <summary>
        /// Each mode change restamps the mode time and resets the deep timer and the best prey
        /// distance.
        /// </summary>
        private void SharkTo(SharkMode mode)
        {
            _sharkMode = mode;
            _sharkModeAt = Time.time;
            _sharkDeepSince = -1f;
            _sharkPreyBest = float.MaxValue;
            _sharkPreyBestAt = Time.time;
            if (mode == SharkMode.Lurk)
            {
                // Entering Lurk stores the shark's angle around the group centre, in radians from
                // Atan2(z, x), so the circling continues from where the shark is.
                Vector3 off = _sharkPos - _sharkGroup;
                _sharkLurkAngle = Mathf.Atan2(off.z, off.x);
            }
        }
    }
}
