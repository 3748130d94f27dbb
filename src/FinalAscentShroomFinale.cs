/*
 * Runs a timed mushroom-berry finale. Prepare starts async loads of a cloud prefab and a bang
 * sound, then settles the size aftermath; on the master client or offline it comes from a preset
 * or a coin flip and is published as a room property. Begin stamps a timeline and fuses berries
 * already lying around. Tick runs every frame: it finishes the loads, grows a pool of 3D audio
 * sources, pours berries, flushes queued spore doses, and hands the aftermath to FinalAscentSize
 * after the first pop or a deadline. Each Pop plays a pooled bang, spawns a tinted cloud, queues a
 * spore dose and may fling the local character.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal static class FinalAscentShroomFinale
    {
        /// <summary>
        /// Room custom property key; its value is the aftermath stored as an int.
        /// </summary>
        internal const string RoomKey = "APOSR";
        private const string Key = "shroomrain";
        internal enum Aftermath
        {
            None,
            Mini,
            Mega
        }
        /// <summary>
        /// Reads the room property when it is an int from 0 to 2, so a value of 2 gives Mega and a
        /// value of 5 is ignored. Otherwise it uses the locally rolled value, or Mini if nothing
        /// has been rolled yet.
        /// </summary>
        internal static Aftermath Next
        {
            get
            {
                object value;
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out value) &&
                    value is int && (int)value >= 0 && (int)value <= 2)
                {
                    return (Aftermath)(int)value;
                }
                return _rolled ? _local : Aftermath.Mini;
            }
        }

        /// <summary>A finale is under way whose bang has yet to change the size (Mini or Mega).</summary>
        internal static bool SizeAhead => _running && !_launched && _tint != Aftermath.None;

        /// <summary>
        /// Written only by Prepare, and only on the master client or when offline.
        /// </summary>
        private static Aftermath _local;
        private static bool _rolled;

        internal const string Cloud = "VFX_SporeExploExploEdibleSpawn_NoKnockback";
        internal static readonly Color Blue = new Color(0.3f, 0.55f, 1f, 1f);
        private static readonly Color Red = new Color(1f, 0.16f, 0.1f, 1f);
        /// <summary>
        /// Pending async loads; each is nulled by Tick once it is done.
        /// </summary>
        private static ResourceRequest _loading;
        private static ResourceRequest _hearing;
        /// <summary>
        /// Set when the cloud prefab failed to load, so later Prepare calls stop retrying.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Inactive tinted templates that are cloned on each pop; each stays null until Build runs.
        /// </summary>
        private static GameObject _mini;
        private static GameObject _mega;
        /// <summary>
        /// Boom prefers these clips and falls back to _fart, which comes from the cloud prefab.
        /// </summary>
        private static AudioClip[] _bangs;
        private static AudioClip[] _fart;
        private static float _bangVolume = 1f;
        /// <summary>
        /// Fraction by which Boom may randomly lower each bang's volume.
        /// </summary>
        private static float _bangSpread = 0.2f;
        private const string Bang = "SFXI Shroom Explosion 1";
        private const string BangHome = "0_Items/Sunscreen";
        private static Transform _ringHolder;
        private static bool _grow;
        /// <summary>
        /// Round-robin pool of audio sources; _turn is the next one to use.
        /// </summary>
        private static readonly List<AudioSource> _ring = new List<AudioSource>();
        private static int _turn;

        private static Transform _attic;
        private const float Full = 4f;

        /// <summary>
        /// The pool grows 16 per frame up to 128, so it is full after 8 frames. Earshot is both the
        /// culling distance and each source's maxDistance.
        /// </summary>
        private const int Voices = 128;
        private const int VoicesPerFrame = 16;
        private const float Earshot = 120f;

        /// <summary>
        /// Bang fuses start 5 s after Begin and spread over 2 s; the size change comes 0.5 s after
        /// the first pop.
        /// </summary>
        private const float Delay = 5f;
        private const float Spread = 2f;
        private const float AfterFirst = 0.5f;

        private static int _scene;
        private static bool _running;
        /// <summary>
        /// Fractional berries still owed by Pour, carried across frames.
        /// </summary>
        private static float _owed;
        private static float _blowAt;
        /// <summary>
        /// Starts at -1 so Tick never pours before Begin.
        /// </summary>
        private static float _pourUntil = -1f;
        private static Aftermath _tint;
        /// <summary>
        /// 110 berries per field over 2.5 s, dropped from 26–60 units up, with at most 600 alive.
        /// </summary>
        private const int Downpour = 110;
        private const float PourFor = 2.5f;
        private const float PourLow = 26f;
        private const float PourHigh = 60f;
        private const int MostPoured = 600;
        private const int MostClouds = 32;
        /// <summary>
        /// A new cloud is skipped if it lies within 9 units of an existing one.
        /// </summary>
        private const float Merge = 9f;
        private const int Puffs = 12;
        private const float Bigger = 3f;
        private const float Longer = 2f;
        private const float LongerBy = 2f;

        private static int _popped;
        private static int _stung;
        private static float _stingOwed;
        private static float _stingAt;
        private static readonly List<Vector3> _clouds = new List<Vector3>();
        private static float _firstPop = -1f;
        private static bool _launched;
        private static float _settleAt = -1f;
        /// <summary>
        /// Buffers reused by every Pour call for the living-character and field lists.
        /// </summary>
        private static readonly List<Character> UprightNow = new List<Character>();
        private static readonly List<Vector3> FieldsNow = new List<Vector3>();

        /// <summary>
        /// Full dose within 2 horizontal units, fading to nothing at 6, and only within 4 units
        /// vertically. Doses and spore caps differ between impossible and extreme mode, and queued
        /// doses are applied at most every 0.3 s.
        /// </summary>
        internal const float StingReach = 6f;
        internal const float StingFull = 2f;
        internal const float StingRise = 4f;
        internal const float StingDose = 0.03f;
        internal const float StingCap = 0.5f;
        internal const float StingDoseExtreme = 0.015f;
        internal const float StingCapExtreme = 0.25f;
        private const float StingEvery = 0.3f;

        /// <summary>
        /// Remembers the scene handle so Begin ignores calls from any other scene. It also restarts
        /// pool growth.
        /// </summary>
        internal static void Prepare()
        {
            _scene = (int)SceneManager.GetActiveScene().handle;
            _grow = true;
            // Starts each load at most once; a failed cloud load is not retried.
            if (_mini == null && _loading == null && !_broken)
            {
                _loading = Resources.LoadAsync<GameObject>(Cloud);
            }
            // When no loaded SFX matches Bang, loads the BangHome resource; Tick searches again
            // once that load is done.
            if (_bangs == null && _hearing == null && !FindBang())
            {
                _hearing = Resources.LoadAsync<GameObject>(BangHome);
            }
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                string preset = FinalAscentWeatherApi.S(Key, "size", "");
                // Only "mini", "mega" and "none" are honored; any other value, including the empty
                // default, is a 50/50 roll between Mini and Mega.
                _local = preset == "mini" ? Aftermath.Mini : preset == "mega" ? Aftermath.Mega : preset == "none" ? Aftermath.None : UnityEngine.Random.value < 0.5f ? Aftermath.Mini : Aftermath.Mega;
                _rolled = true;
                // Clients read this through Next; offline the value lives only in _local.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    Room room = PhotonNetwork.CurrentRoom;
                    Hashtable props = new Hashtable();
                    props.Add(RoomKey, (int)_local);
                    room.SetCustomProperties(props, null, null);
                }
                FinalAscentShroomRain.Note((preset.Length > 0 ? "preset - " : "rolled - ") + Name(_local) + (preset.Length > 0 ? " follows after the bang." : " follows after the bang (secret until then)."));
            }
        }

        /// <summary>
        /// Example: Begin at t=100 pours until 102.5, berries blow between 105 and 107, and the
        /// finale settles at 110.
        /// </summary>
        internal static void Begin()
        {
            if (SceneManager.GetActiveScene().handle != (SceneHandle)_scene)
            {
                return;
            }
            _running = true;
            _blowAt = Time.time + Delay;
            _pourUntil = Time.time + PourFor;
            _settleAt = _blowAt + Spread + 3f;
            _owed = 0f;
            _popped = 0;
            _stung = 0;
            _stingOwed = 0f;
            _stingAt = 0f;
            _firstPop = -1f;
            _launched = false;
            _grow = true;
            _clouds.Clear();
            // Snapshots the aftermath, so later changes to the room property do not affect a
            // finale already running.
            _tint = Next;
            // Lying berries get the same blow window as poured ones.
            int fused = FinalAscentBerry.FuseAll(_blowAt, Spread);
            FinalAscentShroomRain.Note(string.Format("Final surge - {0} lying berries fused, bang in {1:0} s, then ", fused, Delay) + Name(_tint) + " (" + (_tint == Aftermath.Mega ? "red" : _tint == Aftermath.None ? "no color" : "blue") + ").");
        }

        internal static void Tick()
        {
            // Build runs even on a null asset, which is how a failed load gets marked broken.
            if (_loading != null && _loading.isDone)
            {
                Build(_loading.asset as GameObject);
                _loading = null;
            }
            if (_hearing != null && _hearing.isDone)
            {
                _hearing = null;
                if (!FindBang())
                {
                    FinalAscentShroomRain.Warn("Bang clip 'SFXI Shroom Explosion 1' not found - staying with the shroom fart.");
                }
            }
            // Growth runs even when no finale is running, so the pool is ready before the first
            // bang.
            if (_grow)
            {
                Grow(VoicesPerFrame);
                _grow = _ring.Count < Voices;
            }
            if (!_running)
            {
                return;
            }
            if (Time.time < _pourUntil)
            {
                Pour();
            }
            if (_stingOwed > 0f && (Time.time - _stingAt) >= StingEvery)
            {
                StingNow();
            }
            // The size change fires only once. Example: Begin at 100 with a first pop at 105.2
            // launches at 105.7; with no pops it launches at 107.
            if (!_launched)
            {
                if ((_firstPop >= 0f && Time.time >= _firstPop + AfterFirst) ||
                    Time.time >= _blowAt + Spread)
                {
                    _launched = true;
                    FinalAscentSize.After(_tint);
                }
            }
            // Flushes any remaining dose before stopping, so late pops are not lost.
            if (Time.time >= _settleAt)
            {
                StingNow();
                _running = false;
                FinalAscentShroomRain.Note(string.Format("Bang over - {0} berries burst, {1} clouds", _popped, _clouds.Count) + (_stung > 0 ? string.Format(", {0} of them stung", _stung) : "") + ". Next up: " + Name(_tint) + ".");
            }
        }

        /// <summary>
        /// Rate is Downpour / PourFor = 44 berries per field per second. Example: 2 fields and dt
        /// 0.02 add 1.76 owed, which drops one berry and carries 0.76 over.
        /// </summary>
        private static void Pour()
        {
            List<Vector3> fields = FinalAscentShroomRain.Fields(FinalAscentShroomRain.Living(UprightNow), FieldsNow);
            if (fields.Count == 0)
            {
                return;
            }
            _owed += Time.deltaTime * Downpour / PourFor * fields.Count;
            while (_owed >= 1f)
            {
                _owed -= 1f;
                // Reaching the cap throws away the remaining debt rather than queuing it.
                if (FinalAscentBerryFall.Alive >= MostPoured)
                {
                    _owed = 0f;
                    return;
                }
                FinalAscentBerry made = FinalAscentBerryFall.Drop(fields[UnityEngine.Random.Range(0, fields.Count)], PourLow, PourHigh);
                if (made != null)
                {
                    // Each poured berry gets its own blow time inside the spread window.
                    made.BlowAt = _blowAt + UnityEngine.Random.Range(0f, Spread);
                }
            }
        }

        /// <summary>
        /// Pops are counted even outside a finale, but only a running finale records the first-pop
        /// time.
        /// </summary>
        internal static void Pop(Vector3 at)
        {
            _popped++;
            if (_running && _firstPop < 0f)
            {
                _firstPop = Time.time;
            }
            Boom(at);
            Puff(at);
            Sting(at);
            Blast(at);
        }

        private static float _blastAt = -100f;
        private const float BlastReach = 4f;
        private const float BlastScale = 1.5f;
        private const float BlastFall = 2f;
        private const float BlastGap = 1.5f;

        /// <summary>
        /// Queues a dose instead of applying it; StingNow applies it later. Nothing happens outside
        /// impossible and extreme modes.
        /// </summary>
        internal static void Sting(Vector3 at)
        {
            bool deadly = FinalAscentWeatherApi.Impossible(Key);
            if (!deadly && !FinalAscentWeatherApi.Extreme(Key))
            {
                return;
            }
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || FinalAscentWeatherApi.Spares(c, Key))
            {
                return;
            }
            Vector3 away = at - c.Center;
            float flat = new Vector2(away.x, away.z).magnitude;
            if (flat > StingReach || Mathf.Abs(away.y) > StingRise)
            {
                return;
            }
            // Example: a flat distance of 4 gives InverseLerp(2, 6, 4) = 0.5, so held is 0.5 and
            // an impossible-mode dose becomes 0.015.
            float held = 1f - Mathf.InverseLerp(StingFull, StingReach, flat);
            _stingOwed += (deadly ? StingDose : StingDoseExtreme) * held;
            _stung++;
        }

        /// <summary>
        /// Clears the owed dose before any check, so a dose owed to a dead or spared character is
        /// dropped.
        /// </summary>
        private static void StingNow()
        {
            float owed = _stingOwed;
            _stingOwed = 0f;
            _stingAt = Time.time;
            Character c = Character.localCharacter;
            if (owed <= 0f || c == null || c.data == null || c.data.dead || c.refs == null || c.refs.afflictions == null || FinalAscentWeatherApi.Spares(c, Key))
            {
                return;
            }
            float cap = FinalAscentWeatherApi.Impossible(Key) ? StingCap : StingCapExtreme;
            float now = c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores);
            // Tops up to the cap without exceeding it. Example: cap 0.5, current 0.45 and owed 0.1
            // apply 0.05; at or above the cap nothing is applied.
            float apply = Mathf.Min(owed, cap - now);
            if (apply > 0f)
            {
                FinalAscentWeatherApi.AddStatus(Key, c.refs.afflictions, CharacterAfflictions.STATUSTYPE.Spores, apply);
            }
        }

        /// <summary>
        /// Nightmare mode only, at most once per 1.5 s, and only for the locally owned character
        /// within 4 units. The push vector, from burst to character, is sent unnormalized.
        /// </summary>
        private static void Blast(Vector3 at)
        {
            if (!FinalAscentWeatherApi.Nightmare(Key) || (Time.time - _blastAt) < BlastGap)
            {
                return;
            }
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || c.photonView == null || !c.photonView.IsMine || FinalAscentWeatherApi.Spares(c, Key))
            {
                return;
            }
            Vector3 push = c.Center - at;
            if (push.sqrMagnitude > BlastReach * BlastReach)
            {
                return;
            }
            _blastAt = Time.time;
            FinalAscentWeatherApi.Mark(Key, 5f);
            c.photonView.RPC("RPC_FinalAscentFling", RpcTarget.All, push, BlastScale, BlastFall);
        }

        /// <summary>
        /// Mini and None both use the blue template; Mega uses the red one.
        /// </summary>
        private static void Puff(Vector3 at)
        {
            GameObject stock = _tint == Aftermath.Mega ? _mega : _mini;
            if (stock == null || _clouds.Count >= MostClouds)
            {
                return;
            }
            for (int i = 0; i < _clouds.Count; i++)
            {
                if ((_clouds[i] - at).sqrMagnitude < Merge * Merge)
                {
                    return;
                }
            }
            _clouds.Add(at);
            GameObject made = UnityEngine.Object.Instantiate(stock, at, Quaternion.identity);
            // Restores the template name, dropping the "(Clone)" suffix that Instantiate adds.
            made.name = stock.name;
        }

        /// <summary>
        /// With no main camera the distance check is skipped and the bang always plays.
        /// </summary>
        private static void Boom(Vector3 at)
        {
            AudioClip[] clips = _bangs ?? _fart;
            if (clips == null || clips.Length == 0)
            {
                return;
            }
            if (MainCamera.instance != null && (MainCamera.instance.transform.position - at).sqrMagnitude > Earshot * Earshot)
            {
                return;
            }
            // Grows the pool on demand when a pop comes before Tick has grown any voices.
            if (_ring.Count == 0)
            {
                Grow(VoicesPerFrame);
                if (_ring.Count == 0)
                {
                    return;
                }
            }
            // Keeps _turn in range if the ring was rebuilt smaller.
            if (_turn >= _ring.Count)
            {
                _turn = 0;
            }
            AudioSource src = _ring[_turn];
            _turn = (_turn + 1) % _ring.Count;
            if (src == null)
            {
                return;
            }
            src.transform.position = at;
            src.clip = clips[UnityEngine.Random.Range(0, clips.Length)];
            src.pitch = UnityEngine.Random.Range(0.85f, 1.2f);
            // Example: volume 1 and spread 0.2 give 0.6 × 0.8–1, so between 0.48 and 0.6.
            src.volume = _bangVolume * Softer * UnityEngine.Random.Range(1f - _bangSpread, 1f);
            src.Play();
        }

        private const float Softer = 0.6f;

        /// <summary>
        /// Does nothing until SFX_Player exists. If the holder was destroyed, the stale sources are
        /// dropped and a new holder is made that persists across scene loads.
        /// </summary>
        private static void Grow(int count)
        {
            if (SFX_Player.instance == null)
            {
                return;
            }
            if (_ringHolder == null)
            {
                _ring.Clear();
                GameObject holder = new GameObject("FA_ShroomBangs");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _ringHolder = holder.transform;
            }
            for (int i = 0; i < count && _ring.Count < Voices; i++)
            {
                GameObject go = new GameObject("Bang" + _ring.Count);
                go.transform.SetParent(_ringHolder, false);
                AudioSource src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = 4f;
                src.maxDistance = Earshot;
                src.dopplerLevel = 0f;
                // Sends the bangs through the mixer group that FinalAscentLarder.Bus returns.
                src.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _ring.Add(src);
            }
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns loaded assets, not just scene objects. The
        /// first instance with a matching name and clips wins, and its volume settings are copied.
        /// </summary>
        private static bool FindBang()
        {
            SFX_Instance[] all = Resources.FindObjectsOfTypeAll<SFX_Instance>();
            for (int i = 0; i < all.Length; i++)
            {
                SFX_Instance sfx = all[i];
                if (sfx != null && sfx.name == Bang && sfx.clips != null && sfx.clips.Length > 0)
                {
                    _bangs = sfx.clips;
                    _bangVolume = sfx.settings != null ? sfx.settings.volume : 1f;
                    _bangSpread = sfx.settings != null ? Mathf.Clamp01(sfx.settings.volume_Variation) : 0.2f;
                    FinalAscentShroomRain.Note("Bang clip 'SFXI Shroom Explosion 1' ready (" + sfx.clips[0].name + ").");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null prefab leaves both templates and _fart null, so pops make no cloud and play only
        /// the bang clips, if any.
        /// </summary>
        private static void Build(GameObject prefab)
        {
            if (prefab == null)
            {
                _broken = true;
                FinalAscentShroomRain.Warn("PEAK's shroom fart 'VFX_SporeExploExploEdibleSpawn_NoKnockback' not in the base stock - the bang stays without a cloud.");
                return;
            }
            _fart = ClipsOf(prefab);
            _mini = Tint(prefab, Blue, "Mini");
            _mega = Tint(prefab, Red, "Mega");
            FinalAscentShroomRain.Note("Bang cloud ready ('" + prefab.name + "').");
        }

        /// <summary>
        /// Clones under the inactive attic so the copy never plays by itself. Removing screenshake
        /// and one-shot sound means spawned clouds rely on Boom for their sound. DestroyImmediate
        /// strips these components before the clone is returned.
        /// </summary>
        internal static GameObject Recolor(GameObject prefab, Color tint, string label, float size, float speed, float life, float lifePlus, int puffs)
        {
            GameObject made = UnityEngine.Object.Instantiate(prefab, Attic(), false);
            made.name = prefab.name + " " + label;
            foreach (AddScreenshake stock in made.GetComponentsInChildren<AddScreenshake>(true))
            {
                UnityEngine.Object.DestroyImmediate(stock);
            }
            foreach (SFX_PlayOneShot stockBang in made.GetComponentsInChildren<SFX_PlayOneShot>(true))
            {
                UnityEngine.Object.DestroyImmediate(stockBang);
            }
            // Tracks the longest duration plus lifetime across all systems, then raises any
            // RemoveAfterSeconds to that plus 1 s so longer-lived particles are not cut off.
            float end = 0f;
            foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = tint;
                main.startSize = Scale(main.startSize, size);
                main.startSpeed = Scale(main.startSpeed, speed);
                main.startLifetime = Scale(main.startLifetime, life, lifePlus);
                end = Mathf.Max(end, main.duration + Longest(main.startLifetime));
                // Cuts the burst count and then raises opacity by the same ratio so the cloud
                // looks about as dense.
                float fewer = Thin(ps, puffs);
                if (fewer > 1f)
                {
                    Thicken(ps, fewer);
                }
            }
            foreach (RemoveAfterSeconds cleanup in made.GetComponentsInChildren<RemoveAfterSeconds>(true))
            {
                cleanup.seconds = Mathf.Max(cleanup.seconds, end + 1f);
            }
            return made;
        }

        /// <summary>
        /// Constant modes get value × by + plus, so Longer 2 and LongerBy 2 turn a lifetime of 3
        /// into 8. Curve modes only scale the multiplier.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve c, float by, float plus = 0f)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(c.constant * by + plus);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(c.constantMin * by + plus, c.constantMax * by + plus);
                default:
                    c.curveMultiplier = c.curveMultiplier * by + plus;
                    return c;
            }
        }

        /// <summary>
        /// Looks only at the first burst and skips curve-driven counts. Example: a burst of 30 with
        /// most 12 is set to 12 and returns 2.5.
        /// </summary>
        private static float Thin(ParticleSystem puff, int most)
        {
            ParticleSystem.EmissionModule emission = puff.emission;
            if (emission.burstCount == 0)
            {
                return 1f;
            }
            ParticleSystem.Burst burst = emission.GetBurst(0);
            ParticleSystem.MinMaxCurve current = burst.count;
            float count;
            switch (current.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    count = current.constant;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    count = (current.constantMin + current.constantMax) * 0.5f;
                    break;
                default:
                    return 1f;
            }
            if (count <= most)
            {
                return 1f;
            }
            burst.count = new ParticleSystem.MinMaxCurve(most);
            emission.SetBurst(0, burst);
            return count / most;
        }

        /// <summary>
        /// Changes only an enabled color-over-lifetime module in one of the two gradient modes;
        /// other modes are left unchanged.
        /// </summary>
        private static void Thicken(ParticleSystem puff, float fewer)
        {
            ParticleSystem.ColorOverLifetimeModule color = puff.colorOverLifetime;
            if (!color.enabled)
            {
                return;
            }
            ParticleSystem.MinMaxGradient current = color.color;
            switch (current.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    color.color = new ParticleSystem.MinMaxGradient(Thicker(current.gradient, fewer));
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    color.color = new ParticleSystem.MinMaxGradient(Thicker(current.gradientMin, fewer), Thicker(current.gradientMax, fewer));
                    break;
            }
        }

        /// <summary>
        /// Inserts extra alpha keys between the existing ones so the reshaped curve stays smooth.
        /// For 2 keys extra is 3, giving 4 keys; the result never exceeds 7, within Unity's limit
        /// of 8. Each alpha becomes 1 − (1 − a)^k, the opacity of k stacked layers; for example a =
        /// 0.4 and k = 2.5 give about 0.72.
        /// </summary>
        private static Gradient Thicker(Gradient g, float k)
        {
            if (g == null)
            {
                return null;
            }
            GradientAlphaKey[] stock = g.alphaKeys;
            int extra = stock.Length > 1 ? Mathf.Clamp(7 / (stock.Length - 1), 1, 3) : 1;
            List<float> times = new List<float>();
            for (int i = 0; i < stock.Length; i++)
            {
                times.Add(stock[i].time);
                if (i + 1 < stock.Length)
                {
                    for (int e = 1; e < extra; e++)
                    {
                        times.Add(Mathf.Lerp(stock[i].time, stock[i + 1].time, e / (float)extra));
                    }
                }
            }
            GradientAlphaKey[] made = new GradientAlphaKey[times.Count];
            for (int i = 0; i < times.Count; i++)
            {
                float opacity = Mathf.Clamp01(g.Evaluate(times[i]).a);
                made[i] = new GradientAlphaKey(1f - Mathf.Pow(1f - opacity, k), times[i]);
            }
            Gradient result = new Gradient();
            result.mode = g.mode;
            result.SetKeys(g.colorKeys, made);
            return result;
        }

        /// <summary>
        /// Upper bound of a lifetime; curve modes use the multiplier as that bound.
        /// </summary>
        private static float Longest(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return c.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return c.constantMax;
                default:
                    return c.curveMultiplier;
            }
        }

        /// <summary>
        /// The holder is inactive and survives scene loads, so the templates stay dormant and keep
        /// existing.
        /// </summary>
        private static Transform Attic()
        {
            if (_attic == null)
            {
                GameObject holder = new GameObject("FA_ShroomFinaleStock");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _attic = holder.transform;
            }
            return _attic;
        }

        /// <summary>
        /// Uses the first one-shot cue in the prefab, taking its sfx or else the first entry in
        /// sfxs.
        /// </summary>
        private static AudioClip[] ClipsOf(GameObject prefab)
        {
            SFX_PlayOneShot cue = prefab.GetComponentInChildren<SFX_PlayOneShot>(true);
            if (cue == null)
            {
                return null;
            }
            SFX_Instance sfx = cue.sfx;
            if (sfx == null && cue.sfxs != null && cue.sfxs.Length > 0)
            {
                sfx = cue.sfxs[0];
            }
            return sfx != null && sfx.clips != null && sfx.clips.Length > 0 ? sfx.clips : null;
        }

        /// <summary>
        /// Three times the size and speed, lifetime × 2 + 2, and bursts thinned to 12 puffs.
        /// </summary>
        private static GameObject Tint(GameObject prefab, Color tint, string label)
        {
            return Recolor(prefab, tint, label, Bigger, Bigger, Longer, LongerBy, Puffs);
        }

        private static string Name(Aftermath what)
        {
            switch (what)
            {
                case Aftermath.Mini: return "MINI";
                case Aftermath.Mega: return "MEGA";
                default: return "NO SIZE";
            }
        }
    }
}
