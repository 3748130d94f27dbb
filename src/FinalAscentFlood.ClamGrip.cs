using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Steamworks;

#if UNITY_EDITOR
#endif

// Flood: cave-mouth bubbles, the cold glow on scouts in chilling water, and the snapping clams.
namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentFlood : MonoBehaviour
    {
        // The weather clock seen through the unscaled clock: the offset between the two is
        // eased toward the raw reading and only re-seated when it jumps by more than 0.5 s.
        private double AirClock()
        {
            double unity = Time.unscaledTimeAsDouble;
            double offset = FinalAscentWeatherCycle.Raw() - unity;
            if (!_airClockSet || System.Math.Abs(offset - _airOffset) > 0.5)
            {
                _airOffset = offset; // first read, or a real fit reset the raw clock
                _airClockSet = true;
            }
            else
            {
                _airOffset += (offset - _airOffset) * Mathf.Min(1f, 0.2f * Time.unscaledDeltaTime);
            }
            return unity + _airOffset;
        }

        private void ResetAirSchools(bool release)
        {
            _airSchools = null;
            _airOf = int.MinValue;
            if (_airBatch != null)
            {
                if (release) _airBatch.Release(); else _airBatch.Clear();
            }
            if (release) _airClockSet = false;
        }

        // Cave bubbles: up to four cave mouths of the drawn place near the camera emit a
        // quiet trickle, and each 8 s cell gives every mouth a 1.6 s burst at a hashed offset.
        private void Caves()
        {
            int drawn = _drawPlace;
            if (drawn >= 0)
            {
                FinalAscentGrow.FlatCaveGlowTick(FinalAscentWeatherCycle.Now(), SkyLight(0.55f));
            }

            if (_bubbles == null || drawn < 0)
            {
                _caveNear.Clear();
                return;
            }
            Camera cam = Eye();
            if (cam == null) return;
            if (Time.time >= _cavePick || _caveOf != drawn)
            {
                _cavePick = Time.time + 1f;
                _caveOf = drawn;
                PickCaves(cam.transform.position);
            }

            double now = FinalAscentWeatherCycle.Now();
            long cell = (long)System.Math.Floor(now / 8d);
            for (int i = 0; i < _caveNear.Count; i++)
            {
                Vector3 mouth = _caveNear[i];
                float surf = SurfaceAt(mouth);
                float depth = surf - mouth.y;
                if (depth < 0.5f) continue;
                uint hc = FinalAscentSummitScree.Mix(
                    (uint)Mathf.RoundToInt(mouth.x * 16f),
                    (uint)Mathf.RoundToInt(mouth.z * 16f), (uint)cell);
                double offset = cell * 8d + FinalAscentSummitScree.Roll(hc, 1) * 6.4f;
                bool burst = now >= offset && now < offset + 1.6f;
                _caveDue[i] -= Time.deltaTime * (burst ? 45f : 2.5f);
                for (int guard = 0; _caveDue[i] <= 0f && guard < 6; guard++)
                {
                    _caveDue[i] += 1f + UnityEngine.Random.Range(-0.3f, 0.3f);
                    CaveBubble(mouth, depth, burst);
                }
            }
        }

        private void PickCaves(Vector3 at)
        {
            _caveNear.Clear();
            IReadOnlyList<Vector3> mouths = FinalAscentShoreFlat.CaveMouths(_drawPlace);
            List<KeyValuePair<float, Vector3>> all = new List<KeyValuePair<float, Vector3>>();
            for (int i = 0; i < mouths.Count; i++)
            {
                float dx = mouths[i].x - at.x, dz = mouths[i].z - at.z;
                float d = dx * dx + dz * dz;
                if (d < 8100f) all.Add(new KeyValuePair<float, Vector3>(d, mouths[i]));
            }
            all.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < all.Count && i < 4; i++) _caveNear.Add(all[i].Value);
        }

        private void CaveBubble(Vector3 mouth, float depth, bool burst)
        {
            Vector2 spot = UnityEngine.Random.insideUnitCircle * 1.6f;
            float up = burst ? UnityEngine.Random.Range(1.4f, 2.3f) : UnityEngine.Random.Range(0.8f, 1.2f);
            ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
            ep.position = mouth + new Vector3(spot.x, UnityEngine.Random.Range(SpringBeaconUp, 0.2f), spot.y);
            ep.velocity = new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), up,
                UnityEngine.Random.Range(-0.12f, 0.12f));
            // Time to the surface: start under the waterline so nothing pops mid-water.
            ep.startLifetime = Mathf.Max(depth / up, 0.2f);
            ep.startSize = burst ? UnityEngine.Random.Range(FlowSuckLoud, 0.2f) : UnityEngine.Random.Range(0.03f, 0.06f);
            _bubbles.Emit(ep, 1);
        }

        // Cold glow: scouts wet in chilling water who carry cold get the status glow,
        // eased toward a wanted level; a glow someone else wrote higher is left alone.
        private void ChillGlow()
        {
            if (Time.time >= _chillAt)
            {
                _chillAt = Time.time + 0.25f;
                ChillWants();
            }
            for (int i = _chills.Count - 1; i >= 0; i--)
            {
                Chill chill = _chills[i];
                if (chill.Who == null)
                {
                    _chills.RemoveAt(i);
                    continue;
                }
                chill.Glow = Mathf.MoveTowards(chill.Glow, chill.Want, 0.8f * Time.deltaTime);
                ChillWrite(chill);
                if (chill.Glow <= 0f && chill.Want <= 0f)
                {
                    _chills.RemoveAt(i);
                }
            }
        }

        private void ChillWants()
        {
            for (int i = 0; i < _chills.Count; i++)
            {
                _chills[i].Want = 0f;
            }
            foreach (Character who in PlayerHandler.GetAllPlayerCharacters())
            {
                float want = ChillWant(who);
                Chill chill = null;
                for (int i = 0; i < _chills.Count; i++)
                {
                    if (_chills[i].Who == who)
                    {
                        chill = _chills[i];
                        break;
                    }
                }
                if (chill == null && want > 0f)
                {
                    chill = new Chill { Who = who };
                    _chills.Add(chill);
                }
                if (chill != null)
                {
                    chill.Want = want;
                }
            }
        }

        private float ChillWant(Character one)
        {
            if (one == null || one.data == null || one.data.dead || one.data.isSkeleton
                || one.refs == null || one.refs.afflictions == null)
            {
                return 0f;
            }
            Vector3 at = one.Center;
            if (!Wet(at) || !ChillsAt(at))
            {
                return 0f;
            }
            float cold = one.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            if (!(cold > 0f))
            {
                return 0f;
            }
            return Mathf.Lerp(0.3f, 0.6f, Mathf.Clamp01(cold / 0.3f));
        }

        private bool ChillsAt(Vector3 at)
        {
            if (WaterCold(at) || (Deluging && at.y < WeatherAt(at)))
            {
                return true;
            }
            if (!_cpHas || _cpLay == null || !TideOnly)
            {
                return false;
            }
            Vector3 local = at - _cpOrigin;
            return FinalAscentShoreFlat.CanyonDeep(local.y)
                && FinalAscentShoreFlat.InCanyon(_cpLay, local.x, local.z, 2f)
                && !FinalAscentShoreFlat.CanyonWarm(_cpLay, local);
        }

        private void ChillWrite(Chill chill)
        {
            if (chill.Looks == null || Time.time >= chill.LooksAt)
            {
                ChillLooks(chill);
            }
            Color color = chill.Who.refs != null && chill.Who.refs.afflictions != null
                ? chill.Who.refs.afflictions.colorCold
                : Color.cyan;
            for (int i = 0; i < chill.Looks.Length; i++)
            {
                Material mat = chill.Looks[i];
                if (mat == null) continue;
                float current = mat.GetFloat(StatusGlowId);
                bool ours = !float.IsNaN(chill.Wrote[i]) && Mathf.Abs(current - chill.Wrote[i]) < 0.001f;
                if (!ours && current > chill.Glow)
                {
                    chill.Wrote[i] = float.NaN;
                }
                else
                {
                    mat.SetColor(StatusColorId, color);
                    mat.SetFloat(StatusGlowId, chill.Glow);
                    chill.Wrote[i] = chill.Glow;
                }
            }
        }

        private void ChillLooks(Chill chill)
        {
            chill.LooksAt = Time.time + 2f;
            _chillBuf.Clear();
            CustomizationRefs refs = chill.Who.refs != null && chill.Who.refs.customization != null
                ? chill.Who.refs.customization.refs
                : null;
            if (refs != null && refs.PlayerRenderers != null)
            {
                foreach (Renderer renderer in refs.PlayerRenderers)
                {
                    if (renderer == null) continue;
                    foreach (Material mat in renderer.materials)
                    {
                        if (mat != null && mat.HasProperty(StatusGlowId) && mat.HasProperty(StatusColorId))
                        {
                            _chillBuf.Add(mat);
                        }
                    }
                }
            }
            Material[] looks = _chillBuf.ToArray();
            float[] wrote = new float[looks.Length];
            for (int i = 0; i < looks.Length; i++)
            {
                int old = chill.Looks != null ? Array.IndexOf(chill.Looks, looks[i]) : -1;
                wrote[i] = old >= 0 ? chill.Wrote[old] : float.NaN;
            }
            chill.Looks = looks;
            chill.Wrote = wrote;
            _chillBuf.Clear();
        }

        private void ChillOff()
        {
            foreach (Chill chill in _chills)
            {
                if (chill.Who == null || chill.Looks == null) continue;
                for (int i = 0; i < chill.Looks.Length; i++)
                {
                    Material mat = chill.Looks[i];
                    if (mat != null && !float.IsNaN(chill.Wrote[i])
                        && Mathf.Abs(mat.GetFloat(StatusGlowId) - chill.Wrote[i]) < 0.001f)
                    {
                        mat.SetFloat(StatusGlowId, 0f);
                    }
                }
            }
            _chills.Clear();
        }

        // Snapping clams: a wet scout right at a clam's mouth is gripped for 2-3 s (capped
        // at 3.5 s); jumping and moving wear the hold down, and the release kicks him away.
        internal static bool Gripped
        {
            get { return _instance != null && _instance._gripOn; }
        }

        private static int ClamKey(int place, int find)
        {
            return place * 1024 + find;
        }

        private void ClamSnaps()
        {
            ClamTool();
            float now = Time.time;
            GripTick(now);
            List<FinalAscentSnapClams.Clam> clams = _drawPlace >= 0 ? FinalAscentSnapClams.Of(_drawPlace) : null;
            if (clams == null || clams.Count == 0)
            {
                if (_clamForce)
                {
                    _clamForce = false;
                    Plugin.Log.LogInfo("[FinalAscent] Tool: no clam snap - no snapping clams at the drawn place.");
                }
                return;
            }
            Camera cam = Eye();
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            float level = _tideLevel;
            foreach (FinalAscentSnapClams.Clam clam in clams)
            {
                if (clam.Shell == null || clam.Lid == null) continue;
                Vector3 pos = clam.Shell.position;
                float dx = pos.x - eye.x, dz = pos.z - eye.z;
                float d = dx * dx + dz * dz;
                if (d > 8100f) continue;
                int key = ClamKey(_drawPlace, clam.Find);
                clam.Lid.localRotation = clam.Rest * Quaternion.Euler(-ClamAngle(clam, key, now), 0f, 0f);
                if (d < HeardCutTop && ClamReady(key, now))
                {
                    ClamTell(clam, key, level, eye);
                }
            }
            ClamWatch(clams, now);
        }

        private float ClamAngle(FinalAscentSnapClams.Clam clam, int key, float now)
        {
            float idle = clam.Open + 6f * Mathf.Sin(6.2831855f * now / 4.5f + clam.Phase);
            ClamShut shut;
            if (!_clamShut.TryGetValue(key, out shut) || now < shut.At)
            {
                return idle;
            }
            if (now < shut.Open)
            {
                return Mathf.Lerp(idle, 5f, Mathf.Clamp01((now - shut.At) / 0.12f));
            }
            if (now < shut.Open + 2.5f)
            {
                return Mathf.Lerp(5f, idle, Mathf.SmoothStep(0f, 1f, (now - shut.Open) / 2.5f));
            }
            return idle;
        }

        private bool ClamReady(int key, float now)
        {
            ClamShut shut;
            return !_clamShut.TryGetValue(key, out shut) || now >= shut.Open + 8f;
        }

        private static Vector3 ClamMouth(FinalAscentSnapClams.Clam clam)
        {
            return clam.Shell.position + clam.Shell.up * (0.15f * clam.Wide);
        }

        // An idle clam lets out a few bubbles once per 3.5 s slot, at a hashed moment.
        private void ClamTell(FinalAscentSnapClams.Clam clam, int key, float level, Vector3 cam)
        {
            double phase = FinalAscentWeatherCycle.Raw() + clam.Phase;
            long slot = (long)System.Math.Floor(phase / 3.5);
            long last;
            if (_clamBubbled.TryGetValue(key, out last) && last == slot)
            {
                return;
            }
            uint hc = FinalAscentSummitScree.Mix((uint)key, 2827u, (uint)slot);
            if ((float)(phase - slot * 3.5f) < FinalAscentSummitScree.Roll(hc, 1) * 3f)
            {
                return;
            }
            _clamBubbled[key] = slot;
            Vector3 mouth = ClamMouth(clam);
            if (_bubbles != null)
            {
                int count = 4 + Mathf.FloorToInt(FinalAscentSummitScree.Roll(hc, 2) * 4f);
                for (int i = 0; i < count; i++)
                {
                    Emit(mouth + UnityEngine.Random.insideUnitSphere * (0.25f * clam.Wide),
                        Mathf.Max(0.3f, level - mouth.y), i % 2 == 0, false);
                }
            }
            if ((mouth - cam).sqrMagnitude < 100f)
            {
                int pick = Mathf.FloorToInt(FinalAscentSummitScree.Roll(hc, 3) * ClamBubbleSounds.Length) % ClamBubbleSounds.Length;
                AudioClip clip = FinalAscentLarder.Sound(ClamBubbleSounds[pick]);
                EelPlay(mouth, clip, 0f, clip != null ? clip.length : 0f, 0.35f, 0.8f, false);
            }
        }

        private void ClamWatch(List<FinalAscentSnapClams.Clam> clams, float now)
        {
            bool forced = _clamForce;
            _clamForce = false;
            Character me = Character.localCharacter;
            if (_gripOn || me == null || !ClamCan(me) || (!forced && now < _gripFreeUntil))
            {
                if (forced)
                {
                    Plugin.Log.LogInfo("[FinalAscent] Tool: no clam snap - the own scout cannot be held now.");
                }
                return;
            }
            Vector3 center = me.Center;
            if (!forced && !Wet(center))
            {
                return;
            }
            float best = forced ? 25f : 1.2f;
            FinalAscentSnapClams.Clam pick = null;
            foreach (FinalAscentSnapClams.Clam clam in clams)
            {
                if (clam.Shell == null || clam.Lid == null) continue;
                if (!forced && !ClamReady(ClamKey(_drawPlace, clam.Find), now)) continue;
                Vector3 mouth = ClamMouth(clam);
                float rise = center.y - mouth.y;
                float d;
                if (forced)
                {
                    d = Vector3.Distance(center, mouth);
                }
                else if (rise < -0.5f || rise > 1.5f)
                {
                    d = float.MaxValue;
                }
                else
                {
                    d = new Vector2(center.x - mouth.x, center.z - mouth.z).magnitude;
                }
                if (d < best)
                {
                    best = d;
                    pick = clam;
                }
            }
            if (pick == null)
            {
                if (forced)
                {
                    Plugin.Log.LogInfo(string.Format("{0} Tool: no clam snap - no snapping clam within {1:0} u.", Tag, 25f));
                }
                return;
            }
            Grip(me, pick, now, forced);
        }

        private static bool ClamCan(Character me)
        {
            return Living(me)
                && !me.data.passedOut && !me.data.fullyPassedOut
                && !me.data.isClimbing && !me.data.isRopeClimbing && !me.data.isVineClimbing
                && !FinalAscentBallBody.IsBall(me)
                && !FinalAscentRestPause.Spares(me)
                && !FinalAscentBuilder.Building;
        }

        private void Grip(Character me, FinalAscentSnapClams.Clam clam, float now, bool tool)
        {
            float hold = UnityEngine.Random.Range(2f, 3f);
            _gripOn = true;
            _gripPlace = _drawPlace;
            _gripFind = clam.Find;
            _gripClam = clam;
            _gripStart = now;
            _gripUntil = now + hold;
            _clamKicks = 0;
            Vector3 mouth = ClamMouth(clam);
            _gripAnchor = mouth + Vector3.up * ClamSeat;
            Vector3 away = me.Center - mouth;
            away.y = 0f;
            _gripAway = away.sqrMagnitude > 0.0001f ? away.normalized : clam.Shell.forward;
            if (gameObject.GetComponent<FinalAscentClampGrip>() == null)
            {
                gameObject.AddComponent<FinalAscentClampGrip>();
            }
            Plugin.Log.LogInfo(
                string.Format("{0} Clams: snapped shut on the own scout ({1}) - clam {2} at chain place {3}, ",
                    Tag, tool ? "tool" : "came too close", clam.Find, _drawPlace)
                + string.Format("hold {0:0.0} s, air {1:0} s left.", hold, _air));
            ClamSnapped(_drawPlace, clam.Find, hold, true);
            SendClam(_drawPlace, clam.Find, hold);
        }

        private void GripTick(float now)
        {
            if (!_gripOn)
            {
                ClampPrompt(false);
                return;
            }
            Character me = Character.localCharacter;
            string why = null;
            if (me == null || me.data == null || me.data.dead)
            {
                why = "the scout died";
            }
            else if (me.data.passedOut || me.data.fullyPassedOut)
            {
                why = "passed out";
            }
            else if (FinalAscentBallBody.IsBall(me) || FinalAscentRestPause.Spares(me))
            {
                why = "spared";
            }
            else if (_gripClam == null || _gripClam.Shell == null || _gripPlace != _drawPlace)
            {
                why = "the clam is gone";
            }
            else if (now >= _gripStart + 3.5f)
            {
                why = "hold cap";
            }
            else if (now >= Mathf.Max(_gripUntil, _gripStart + 0.7f))
            {
                why = _clamKicks > 0 ? "struggled free" : "let go";
            }
            if (why != null)
            {
                ReleaseGrip(now, why);
                return;
            }
            ClampPrompt(true);
        }

        internal static void Struggle(bool jumped, bool moving)
        {
            FinalAscentFlood flood = _instance;
            if (flood == null || !flood._gripOn)
            {
                return;
            }
            if (jumped)
            {
                flood._gripUntil -= 0.4f;
                flood._clamKicks++;
            }
            if (moving)
            {
                flood._gripUntil -= 0.6f * Time.deltaTime;
            }
        }

        private void ReleaseGrip(float now, string why)
        {
            if (!_gripOn)
            {
                return;
            }
            _gripOn = false;
            _gripFreeUntil = now + 6f;
            _gripKick = why != "the scout died";
            ClampPrompt(false);
            Plugin.Log.LogInfo(string.Format("{0} Clams: clam {1} at chain place {2} let go after {3:0.0} s ({4}, {5} kick(s)).",
                Tag, _gripFind, _gripPlace, now - _gripStart, why, _clamKicks));
            if (_gripPlace >= 0 && _gripFind >= 0)
            {
                ClamSnapped(_gripPlace, _gripFind, 0f, true);
                SendClam(_gripPlace, _gripFind, 0f);
            }
            _gripClam = null;
            _gripPlace = -1;
            _gripFind = -1;
        }

        private void ClamSnapped(int place, int find, float hold, bool local)
        {
            int key = ClamKey(place, find);
            float now = Time.time;
            if (hold > 0f)
            {
                _clamShut[key] = new ClamShut { At = now, Open = now + Mathf.Min(hold, 3.5f) };
                FinalAscentSnapClams.Clam clam = FinalAscentSnapClams.Find(place, find);
                Camera cam = Eye();
                if (clam == null || clam.Shell == null || cam == null)
                {
                    return;
                }
                Vector3 mouth = ClamMouth(clam);
                if ((cam.transform.position - mouth).sqrMagnitude > 12100f)
                {
                    return;
                }
                AudioClip slam = FinalAscentLarder.Sound(ClamSlamSounds[UnityEngine.Random.Range(0, ClamSlamSounds.Length)]);
                EelPlay(mouth, slam, 0f, slam != null ? slam.length : 0f, 1f, 0.55f, false);
                AudioClip thud = FinalAscentLarder.Sound(ClamThudSounds[UnityEngine.Random.Range(0, ClamThudSounds.Length)]);
                EelPlay(mouth, thud, 0f, thud != null ? thud.length : 0f, 0.8f, 0.7f, false);
                if (_bubbles != null)
                {
                    float level = place == _drawPlace ? _tideLevel : mouth.y + 3f;
                    for (int i = 0; i < 18; i++)
                    {
                        Emit(mouth + UnityEngine.Random.insideUnitSphere * (0.6f * clam.Wide),
                            Mathf.Max(0.3f, level - mouth.y), i % 3 != 0, false);
                    }
                }
            }
            else
            {
                ClamShut shut;
                if (_clamShut.TryGetValue(key, out shut) && now < shut.Open)
                {
                    shut.Open = now;
                    _clamShut[key] = shut;
                }
            }
            if (!local)
            {
                Plugin.Log.LogInfo(string.Format("{0} Clams: clam {1} at chain place {2} {3}.",
                    Tag, find, place, hold > 0f ? "snapped (heard)" : "opened (heard)"));
            }
        }

        private static void SendClam(int place, int find, float hold)
        {
            Character me = Character.localCharacter;
            PhotonView view = me != null && me.refs != null ? me.refs.view : null;
            if (!PhotonNetwork.InRoom || view == null)
            {
                return;
            }
            foreach (Photon.Realtime.Player other in PhotonNetwork.PlayerListOthers)
            {
                if (SeaHazardCapable(other))
                {
                    view.RPC(ClamRpc, other, new object[] { place, find, hold });
                }
            }
        }

        internal static void HearClam(int place, int find, float hold)
        {
            if (_instance == null || float.IsNaN(hold) || place < 0 || find < 0 || find >= 1024)
            {
                return;
            }
            _instance.ClamSnapped(place, find, Mathf.Clamp(hold, 0f, 3.5f), false);
        }

        internal void GripStep()
        {
            Character me = Character.localCharacter;
            if (me == null || me.refs == null || me.refs.ragdoll == null || me.data == null || me.data.dead)
            {
                _gripKick = false;
                return;
            }
            if (_gripKick)
            {
                _gripKick = false;
                Vector3 kick = Vector3.up * 2.2f + _gripAway * 1.2f;
                foreach (Bodypart part in me.refs.ragdoll.partList)
                {
                    Rigidbody rig = part != null ? part.Rig : null;
                    if (rig != null && !rig.isKinematic)
                    {
                        rig.AddForce(kick, ForceMode.VelocityChange);
                    }
                }
                return;
            }
            if (!_gripOn)
            {
                return;
            }
            Vector3 pull = _gripAnchor - me.Center;
            foreach (Bodypart part in me.refs.ragdoll.partList)
            {
                Rigidbody rig = part != null ? part.Rig : null;
                if (rig == null || rig.isKinematic) continue;
                Vector3 force = pull * 40f - rig.linearVelocity * 9f;
                rig.AddForce(Vector3.ClampMagnitude(force, 80f), ForceMode.Acceleration);
            }
        }

        private void ClampPrompt(bool show)
        {
            if (!show)
            {
                if (_gripHud != null && _gripHud.activeSelf)
                {
                    _gripHud.SetActive(false);
                }
                return;
            }
            if (_gripHud == null)
            {
                GUIManager gui = GUIManager.instance;
                if (gui == null || gui.hudCanvas == null)
                {
                    return;
                }
                _gripHud = FinalAscentUiKit.Node("FA_ClamPrompt", gui.hudCanvas.transform);
                TextMeshProUGUI text = _gripHud.AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI stock = gui.interactPromptText;
                if (stock != null)
                {
                    text.font = stock.font;
                    text.fontSharedMaterial = stock.fontSharedMaterial;
                }
                else if (FinalAscentUiKit.Font != null)
                {
                    text.font = FinalAscentUiKit.Font;
                    text.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
                }
                try
                {
                    InputSpriteData sprites = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
                    if (sprites != null && sprites.keyboardSprites != null)
                    {
                        text.spriteAsset = sprites.keyboardSprites;
                    }
                }
                catch (Exception)
                {
                }
                text.text = SpaceIcon() + " " + FinalAscentText.Get("avalanche.free");
                text.fontSize = BarUp;
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                text.color = FinalAscentUiKit.Chalk;
                RectTransform rect = FinalAscentUiKit.Rect(_gripHud);
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(520f, 34f);
                rect.anchoredPosition = new Vector2(0f, 92f);
            }
            if (!_gripHud.activeSelf)
            {
                _gripHud.SetActive(true);
            }
        }

        private void ClamTool()
        {
            if (Asked(FloodTool.Clam))
            {
                _clamForce = true;
            }
        }

        private void SeaHazardsIdle()
        {
            if (_tideOn)
            {
                return;
            }
            if (_gripOn)
            {
                ReleaseGrip(Time.time, "tide off");
            }
            EelParalysisWatch(Time.time);
            JellySelf();
        }

        private void ResetClamSnaps()
        {
            if (_gripOn)
            {
                ReleaseGrip(Time.time, "tide cleared");
            }
            _gripKick = false;
            _gripFreeUntil = 0f;
            _clamShut.Clear();
            _clamBubbled.Clear();
            _clamForce = false;
            ClampPrompt(false);
        }
    }
}
