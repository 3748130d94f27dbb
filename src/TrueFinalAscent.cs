using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using TMPro;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // Drives the Galaxy's per-frame, late and physics steps.

    internal sealed class FinalAscentShockFrostGalaxyDriver : MonoBehaviour
    {
        /// <summary>
        /// Update and LateUpdate add to the same probe slot. The physics step is not timed.
        /// </summary>
        private void Update() { long t = FinalAscentShockFrostProbe.Now; FinalAscentShockFrostGalaxy.Frame(); FinalAscentShockFrostProbe.Add(11, t); }
        private void LateUpdate() { long t = FinalAscentShockFrostProbe.Now; FinalAscentShockFrostGalaxy.Late(); FinalAscentShockFrostProbe.Add(11, t); }
        private void FixedUpdate() { FinalAscentShockFrostGalaxy.Physics(); }
    }
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentShockFrostGalaxyNight
    {
        private static readonly int TopId = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidId = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowId = Shader.PropertyToID("SkyBottomColor");
        private static readonly int TimeId = Shader.PropertyToID("_TimeOfDay");
        private static readonly int DayId = Shader.PropertyToID("IsDay");
        private static readonly int RealDayId = Shader.PropertyToID("IsDayReal");
        private static readonly int FogId = Shader.PropertyToID("EXTRAFOG");

        // Every float the profile animates, with the value it held before the night pass, so the night can
        // be blended over it.
        private static readonly System.Collections.Generic.List<int> Animated = new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.List<float> AnimatedRaw = new System.Collections.Generic.List<float>();
        /// <summary>
        /// -1 marks no armed frame.
        /// </summary>
        private static int _armed = -1;
        private static bool _threw;
        // Keep the night off the light the rest of the game reads.  The night sun power and earth turn are
        // put on only while a camera renders the frame they were computed for, and put back afterwards.
        private static Light _sun;
        private static Transform _earth;
        private static float _nightPower, _realPower;
        private static Quaternion _nightTurn, _realTurn;
        private static bool _hooked, _swapped;

        // Put the daylight back and drop the render callbacks.
        internal static void Unhook()
        {
            // Restores anything still swapped. The context and camera are not read.
            After(default, null);
            if (_hooked)
            {
                _hooked = false;
                RenderPipelineManager.beginCameraRendering -= Before;
                RenderPipelineManager.endCameraRendering -= After;
            }
            // With the armed frame and the lights cleared, Before does nothing until a new blend
            // runs.
            _armed = -1;
            _sun = null;
            _earth = null;
        }

        private static void Before(ScriptableRenderContext context, Camera cam)
        {
            // Without the _swapped guard, a second begin with no end in between would save the
            // night power as the real one.
            if (_swapped || _armed != Time.frameCount || _sun == null) return;
            _swapped = true;
            _realPower = _sun.intensity;
            _sun.intensity = _nightPower;
            if (_earth != null) { _realTurn = _earth.rotation; _earth.rotation = _nightTurn; }
        }

        private static void After(ScriptableRenderContext context, Camera cam)
        {
            if (!_swapped) return;
            _swapped = false;
            if (_sun != null) _sun.intensity = _realPower;
            if (_earth != null) _earth.rotation = _realTurn;
        }

        // The game's own UpdateCycle body, run a second time to read the night look.
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
        private static void Raw(DayNightManager instance)
        {
        }

        /// <summary>
        /// Priority.Last + 1 puts this postfix after those at normal or higher priority, so the
        /// blend starts from their result.
        /// </summary>
        [HarmonyPriority(Priority.Last + 1)]
        private static void Postfix(DayNightManager __instance)
        {
            if (!FinalAscentShockFrostGalaxy.Night) { return; }
            float w = FinalAscentShockFrostGalaxy.NightWeight();
            // With no weight, or without a sun or a moon, the game's frame is left untouched.
            if (w <= 0f || __instance.sun == null || __instance.moon == null) { return; }
            try { Blend(__instance, w); }
            catch (Exception e)
            {
                // Only the first failure is logged, so a blend that throws every frame does not
                // flood the log.
                if (!_threw) { _threw = true; Plugin.Log.LogWarning($"[FinalAscent] Flash Freeze: Galaxy night blend threw: {e}"); }
            }
        }

        private static void Blend(DayNightManager day, float w)
        {
            Light sun = day.sun;
            Light moon = day.moon;
            Transform earth = day.earth;
            // Everything the second pass overwrites is read first. Each value below is then lerped
            // from this real value (w 0) to the night value (w 1).
            Color top = Shader.GetGlobalColor(TopId);
            Color mid = Shader.GetGlobalColor(MidId);
            Color low = Shader.GetGlobalColor(LowId);
            float time = Shader.GetGlobalFloat(TimeId);
            float polarDay = Shader.GetGlobalFloat(DayId);
            float fog = Shader.GetGlobalFloat(FogId);
            Color realSunColor = sun.color;
            Color realMoonColor = moon.color;
            float realSun = sun.intensity;
            float realMoon = moon.intensity;
            float realShadow = sun.shadowStrength;
            Quaternion realTurn = earth != null ? earth.rotation : Quaternion.identity;
            float realFlare = day.lensFlare != null ? day.lensFlare.intensity : 0f;

            // Shader floats an island profile animates with its own curves.  Record what the profile says
            // now, so after the night pass each can be blended between the live value and the night one.
            Animated.Clear();
            AnimatedRaw.Clear();
            // A missing profile means there are no animated floats to record.
            AnimatedShaderParameters[] driven = day.currentProfile != null ? day.currentProfile.animatedGlobalShaderFloats : null;
            if (driven != null)
                for (int i = 0; i < driven.Length; i++)
                {
                    int id = Shader.PropertyToID(day.getShaderValue(driven[i].parameter));
                    Animated.Add(id);
                    AnimatedRaw.Add(Shader.GetGlobalFloat(id));
                }

            // The real time is put back in finally, so a throw in the second pass never leaves the
            // day stuck at zero.
            float hold = day.timeOfDay;
            // Run the game's own cycle at time zero to read the night look, then put the real time back.
            day.timeOfDay = 0f;
            try { Raw(day); }
            finally { day.timeOfDay = hold; }

            Shader.SetGlobalColor(TopId, Color.Lerp(top, Shader.GetGlobalColor(TopId), w));
            Shader.SetGlobalColor(MidId, Color.Lerp(mid, Shader.GetGlobalColor(MidId), w));
            Shader.SetGlobalColor(LowId, Color.Lerp(low, Shader.GetGlobalColor(LowId), w));
            // Shortest signed step from the live time to the night time, in [-0.5, 0.5), so the
            // blend crosses midnight instead of running back through noon. With time 0.9 and night
            // 0.1: 0.1 - 0.9 + 0.5 = -0.3, wrapped to 0.7, minus 0.5 gives 0.2. At w 0.5 the
            // result is 0.9 + 0.1 = 1.0, which wraps to 0.
            float time2 = Mathf.Repeat(Shader.GetGlobalFloat(TimeId) - time + 0.5f, 1f) - 0.5f;
            Shader.SetGlobalFloat(TimeId, Mathf.Repeat(time + time2 * w, 1f));
            Shader.SetGlobalFloat(DayId, Mathf.Lerp(polarDay, Shader.GetGlobalFloat(DayId), w));
            Shader.SetGlobalFloat(FogId, Mathf.Lerp(fog, Shader.GetGlobalFloat(FogId), w));
            for (int i = 0; i < Animated.Count; i++)
                Shader.SetGlobalFloat(Animated[i], Mathf.Lerp(AnimatedRaw[i], Shader.GetGlobalFloat(Animated[i]), w));

            Color mixed = Color.Lerp(realSunColor, sun.color, w);
            sun.color = mixed;
            moon.color = Color.Lerp(realMoonColor, moon.color, w);
            // Shadow strength keeps its real value, whatever the night pass set.
            sun.shadowStrength = realShadow;
            moon.intensity = Mathf.Lerp(realMoon, moon.intensity, w);
            _sun = sun;
            _earth = earth;
            // The night sun power is only stored here. The light goes straight back to its real
            // intensity, so the rest of the frame reads daylight, and Before applies the night
            // value per camera.
            _nightPower = Mathf.Lerp(realSun, sun.intensity, w);
            sun.intensity = realSun;
            if (earth != null)
            {
                // The earth turn works the same way: the blended night rotation is stored and the
                // transform is reset to its real rotation.
                _nightTurn = Quaternion.Slerp(realTurn, FinalAscentDescentRules.Turned(earth.rotation), w);
                earth.rotation = realTurn;
            }
            // Before swaps only on the frame this was computed for. A frame where the postfix did
            // not run keeps the real light.
            _armed = Time.frameCount;
            if (!_hooked)
            {
                _hooked = true;
                RenderPipelineManager.beginCameraRendering += Before;
                RenderPipelineManager.endCameraRendering += After;
            }
            if (day.lensFlare != null) day.lensFlare.intensity = Mathf.Lerp(realFlare, day.lensFlare.intensity, w);

            // One light at a time: unless a special day blends the sun itself, the blended sun colour
            // decides whether the sun or the moon is on.
            if (day.specialDaySunBlend < 0.5f)
            {
                // The sun stays on while the blended colour's alpha is at least 0.5. Below that
                // the moon takes over, and IsDayReal follows.
                bool day2 = mixed.a >= 0.5f;
                sun.enabled = day2;
                moon.enabled = !day2;
                Shader.SetGlobalInt(RealDayId, day2 ? 1 : 0);
            }
        }
    }
    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    [HarmonyPriority(Priority.First)]
    internal static class FinalAscentShockFrostGalaxyImmune
    {
        // While the trial runs nothing but weight can land a new affliction on anyone; whatever was already
        // running carries on.
        private static bool Prefix(CharacterAfflictions.STATUSTYPE statusType, float amount, ref bool __result)
        {
            // Removals (zero or negative amounts) and weight go to the game. A NaN amount also
            // goes through, because the test is !(amount > 0). When the original is skipped, the
            // caller gets false, meaning nothing was added.
            if (!FinalAscentShockFrostGalaxy.Active || !(amount > 0f) || statusType == CharacterAfflictions.STATUSTYPE.Weight) return true;
            __result = false; return false;
        }
    }
    // Climbing the falls: during the Galaxy a jump off the wall throws the climber clear, and any climb on a
    // fall is marked so its stamina cost is cut.
    [HarmonyPatch(typeof(CharacterClimbing), "Update")]
    internal static class FinalAscentShockFrostGalaxyClimb
    {
        // The character whose climb update is running on a fall, so FinalAscentShockFrostGalaxyCheap cuts
        // its stamina use.
        internal static Character Cheap;

        // Only the local, human climber on a bare fall wall is touched.
        private static bool Prefix(Character ___character, PhotonView ___view)
        {
            // The cost cut needs only the trial switched on. The leap below also needs the Galaxy
            // active.
            if (!FinalAscentShockFrost.On || ___view == null || !___view.IsMine) { return true; }
            if (___character == null || ___character.isBot || ___character.data == null) { return true; }
            CharacterData d = ___character.data;
            if (!FinalAscentShockFrostGalaxyLeap.OnWall(d)) { return true; }
            if (!FinalAscentShockFrostLava.OnWaterFall(d.climbHit.collider)) { return true; }
            // A jump pressed on the wall leaps off it instead of the game's own climb handling.
            bool jump = ___character.input != null && ___character.input.jumpWasPressed;
            if (FinalAscentShockFrostGalaxy.Active && jump && !d.dead && !d.passedOut) { FinalAscentShockFrostGalaxyLeap.Jump(___character, ___view); return false; }
            // The finalizer clears this even when Update throws, so the cut never reaches stamina
            // use outside this climb update.
            Cheap = ___character;
            return true;
        }
        private static void Finalizer() { Cheap = null; }
    }
    [HarmonyPatch(typeof(Character), "UseStamina")]
    internal static class FinalAscentShockFrostGalaxyCheap
    {
        private const float Share = 0.10f;
        private static void Prefix(Character __instance, ref float usage)
        {
            // Only positive use by the marked climber is cut: 0.02 becomes 0.002.
            if (FinalAscentShockFrostGalaxyClimb.Cheap != null && FinalAscentShockFrostGalaxyClimb.Cheap == __instance && usage > 0f) usage *= Share;
        }
    }
    // Climbing the falls, fast.  The climb speed is raised only while the requested position is computed
    // for a climber on a fall, and put back afterwards even if the call throws.
    [HarmonyPatch(typeof(CharacterClimbing), "GetRequestedPostition")]
    internal static class FinalAscentShockFrostGalaxyFast
    {
        private const float Boost = 2f;
        private static void Prefix(CharacterClimbing __instance, Character ___character, PhotonView ___view,
            out float __state)
        {
            // -1 means nothing was changed. The finalizer restores only a saved value of zero or
            // more.
            __state = -1f;
            if (!FinalAscentShockFrostGalaxy.Active || ___view == null || !___view.IsMine) { return; }
            if (___character == null || ___character.data == null || !FinalAscentShockFrostGalaxyLeap.OnWall(___character.data)) { return; }
            if (!FinalAscentShockFrostLava.OnWaterFall(___character.data.climbHit.collider)) { return; }
            __state = __instance.climbSpeedMod;
            // A speed mod of 1 becomes 2, for this call only.
            __instance.climbSpeedMod *= Boost;
        }
        private static void Finalizer(CharacterClimbing __instance, float __state)
        {
            if (__state >= 0f) __instance.climbSpeedMod = __state;
        }
    }
    // Jumping off the falls throws the climber clear of the wall: the climb is stopped on every machine,
    // every body part gets one push away from the wall, up and towards the side the player leans, and for a
    // short while afterwards the body is carried along.
    internal static class FinalAscentShockFrostGalaxyLeap
    {
        private const float Out = 13f, Up = 10f, Side = 4f, Carry = 0.55f;
        // The carry per step is clamped so it never adds runaway speed.
        private const float MaxPush = 150f;
        private static Character _who;
        private static float _until;
        // Somebody is still being carried off a fall.
        internal static bool Flying { get { return _who != null; } }
        // The wall and nothing the game would jump off instead: a handle, the rope or a vine gets the game's
        // own jump.
        internal static bool OnWall(CharacterData d)
        {
            return d.isClimbing && !d.isRopeClimbing && !d.isVineClimbing && d.currentClimbHandle == null;
        }
        internal static void Jump(Character me, PhotonView view)
        {
            CharacterData data = me.data;
            // Points away from the wall, flattened to the horizontal. If the normal's horizontal
            // part is shorter than 0.1 (sqrMagnitude below .01), the reversed flat look direction
            // is used instead.
            Vector3 away = Vector3.ProjectOnPlane(data.climbNormal, Vector3.up);
            if (away.sqrMagnitude < .01f) { away = -data.lookDirection_Flat; }
            away.Normalize();
            // The sideways axis runs along the wall. Lean is the stick's x, clamped to [-1, 1].
            Vector3 across = Vector3.Cross(Vector3.up, -away).normalized;
            float lean = me.input != null ? Mathf.Clamp(me.input.movementInput.x, -1f, 1f) : 0f;
            // Full lean gives 13 out, 10 up and 4 aside, a velocity change of about 16.9 for each
            // part.
            Vector3 force = away * Out + Vector3.up * Up + across * (lean * Side);
            // Stop the climb through the game's own RPC so every machine sees the climber come off the wall.
            view.RPC("StopClimbingRpc", RpcTarget.All, new object[] { 0f });
            data.isJumping = true;
            if (me.refs.ragdoll != null && me.refs.ragdoll.partList != null)
                foreach (Bodypart p in me.refs.ragdoll.partList)
                    if (p != null && p.Rig != null && !p.Rig.isKinematic) { p.Rig.AddForce(force, ForceMode.VelocityChange); }
            if (GamefeelHandler.instance != null) { GamefeelHandler.instance.AddPerlinShake(6f, .3f, Up); }
            // The carry runs on fixed time and lasts 0.55 s.
            _who = me; _until = Time.fixedTime + Carry;
        }
        // While the carry lasts, each body part gets back what the movement drag would take off the body's
        // mean speed, as an acceleration over the one step and clamped.  The carry ends on landing, a new
        // climb, death or when its time is up.
        internal static void Step()
        {
            Character me = _who;
            if (me == null) { return; }
            CharacterData data = me.data;
            if (data == null || Time.fixedTime > _until || data.isClimbing || data.isRopeClimbing || data.isVineClimbing)
                { _who = null; return; }
            if (data.isGrounded || data.dead || me.refs.ragdoll == null || me.refs.ragdoll.partList == null || me.refs.movement == null)
                { _who = null; return; }
            List<Bodypart> parts = me.refs.ragdoll.partList;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Bodypart p in parts) { if (p != null && p.Rig != null) { sum += p.Rig.linearVelocity; count++; } }
            // With no live parts there is no mean speed, so the carry ends.
            if (count == 0) { _who = null; return; }
            sum /= count;
            // Full ragdoll control steers with the movement drag; no control steers with 1, which
            // makes the gain zero. With drag 0.9, full control and a 0.02 step: gain = 0.1 / 0.02
            // = 5. A mean speed of 10 then gives 50, which over one step adds back the 1 the drag
            // took.
            float steer = Mathf.Lerp(1f, me.refs.movement.drag, data.currentRagdollControll);
            float gain = (1f - steer) / Time.fixedDeltaTime;
            // Clamped to 150.
            Vector3 impulse = Vector3.ClampMagnitude(sum * gain, MaxPush);
            foreach (Bodypart p in parts) if (p != null) { p.AddForce(impulse, ForceMode.Acceleration); }
        }
    }
    // Twice the balloon jump height while the Galaxy runs.
    [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
    internal static class FinalAscentShockFrostGalaxyJump
    {
        private const float Higher = 2.0f;
        // Resolved against the game's own jump the first time it is needed.
        private static float _force = -1f;
        private static void Postfix(CharacterBalloons __instance)
        {
            if (!FinalAscentShockFrostGalaxy.Active) { return; }
            Character me = __instance.GetComponent<Character>();
            CharacterMovement mover = me != null ? me.refs.movement : null;
            if (mover == null) { return; }
            // The factor is computed from the first mover seen and then reused for every
            // character.
            if (_force < 0f) { _force = FinalAscentMiniJump.ForHeight(mover, Higher); }
            mover.balloonJumpMultiplier *= _force;
        }
    }

    // On a fall wall during the Galaxy, a prompt on its own HUD layer tells the climber that a jump leaps
    // off the wall.
    internal static class FinalAscentShockFrostGalaxyHint
    {
        private const float PromptUp = 54f;
        private static GameObject _hud;
        private static TextMeshProUGUI _prompt;
        internal static void Tick()
        {
            Character me = Character.localCharacter;
            bool on = FinalAscentShockFrostGalaxy.Active && me != null && me.data != null && !me.data.dead &&
                FinalAscentShockFrostGalaxyLeap.OnWall(me.data) && FinalAscentShockFrostLava.OnWaterFall(me.data.climbHit.collider);
            if (!on) { Hide(); return; }
            // Without a HUD canvas nothing is built, and the next tick tries again.
            if (_hud == null && !Build()) { return; }
            // The text and its key icon are filled in only when the prompt turns on, not every
            // frame.
            if (!_hud.activeSelf) { _hud.SetActive(true); _prompt.text = Icon() + " " + FinalAscentText.Get("galaxy.walljump"); }
        }
        internal static void Hide()
        {
            if (_hud != null && _hud.activeSelf) { _hud.SetActive(false); }
        }
        private static bool Build()
        {
            GUIManager gui = GUIManager.instance;
            if (gui == null || gui.hudCanvas == null) { return false; }
            _hud = FinalAscentUiKit.Node("FA_GalaxyHint", gui.hudCanvas.transform);
            RectTransform rt = FinalAscentUiKit.Rect(_hud);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            // The layer spans the whole canvas but blocks no clicks.
            _hud.AddComponent<CanvasGroup>().blocksRaycasts = false;

            // The game's own prompt font, and its keyboard glyph sprites where they are loaded.
            GameObject node = FinalAscentUiKit.Node("Prompt", _hud.transform);
            TextMeshProUGUI text = node.AddComponent<TextMeshProUGUI>();
            TextMeshProUGUI source = gui.interactPromptText;
            if (source != null) { text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; }
            else if (FinalAscentUiKit.Font != null) { text.font = FinalAscentUiKit.Font; text.fontSharedMaterial = FinalAscentUiKit.FontMaterial; }
            // The glyph sprites are optional. Any failure reading them leaves the prompt as plain
            // text.
            try
            {
                InputSpriteData io = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
                if (io != null && io.keyboardSprites != null) { text.spriteAsset = io.keyboardSprites; }
            }
            catch (Exception) { }
            text.fontSize = 26f; text.alignment = TextAlignmentOptions.Center; text.raycastTarget = false;
            text.color = FinalAscentUiKit.Chalk;
            RectTransform tr = FinalAscentUiKit.Rect(node);
            // Anchored at the bottom centre, 54 above the bottom edge.
            tr.anchorMin = tr.anchorMax = new Vector2(.5f, 0f); tr.pivot = new Vector2(.5f, 0f);
            tr.sizeDelta = new Vector2(520f, 34f);
            tr.anchoredPosition = new Vector2(0f, PromptUp);
            _prompt = text;
            _hud.SetActive(false);
            return true;
        }
        private static string Icon()
        {
            return FinalAscentFlood.SpaceIcon();
        }
    }

    // ---------------------------------------------------------------- Flash Freeze: Gloom pulls its own punch
    //
    // While the trial is in effect a Gloom field (Peak.StatusFieldGloom) afflicts no one, and its renderers,
    // particles and sounds are switched off.  Reset puts back everything that was hidden.

    internal static class FinalAscentShockFrostGloom
    {
        private const string Tag = "[FinalAscent] Flash Freeze:";
        private static readonly System.Collections.Generic.HashSet<int> Cleared = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.List<Renderer> Looks = new System.Collections.Generic.List<Renderer>();
        private static readonly System.Collections.Generic.List<ParticleSystem> Puffs = new System.Collections.Generic.List<ParticleSystem>();
        private static readonly System.Collections.Generic.List<AudioSource> Sounds = new System.Collections.Generic.List<AudioSource>();
        internal static void Reset()
        {
            foreach (Renderer r in Looks) { if (r != null) { r.forceRenderingOff = false; } }
            foreach (ParticleSystem p in Puffs) { if (p != null) { ParticleSystem.EmissionModule em = p.emission; em.enabled = true; } }
            foreach (AudioSource a in Sounds) { if (a != null) { a.mute = false; } }
            Looks.Clear(); Puffs.Clear(); Sounds.Clear(); Cleared.Clear();
        }
        internal static void Clear(Peak.StatusFieldGloom field)
        {
            // Each field is handled once, until Reset empties the set.
            if (!Cleared.Add(field.GetInstanceID())) { return; }
            foreach (Renderer r in field.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers, emitters and sounds that are already off are not recorded, so Reset
                // never switches on what the game had off.
                if (r.forceRenderingOff) { continue; }
                r.forceRenderingOff = true; Looks.Add(r);
            }
            foreach (ParticleSystem p in field.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule em = p.emission;
                if (!em.enabled) { continue; }
                // Clear(false) drops the particles already alive on this system only, not on its
                // children.
                em.enabled = false; p.Clear(false); Puffs.Add(p);
            }
            foreach (AudioSource a in field.GetComponentsInChildren<AudioSource>(true))
            {
                if (a.mute) { continue; }
                a.mute = true; Sounds.Add(a);
            }
            // The counts are totals over every field cleared so far.
            Plugin.Log.LogInfo($"{Tag} Gloom fog '{field.name}' is gone: {Looks.Count} looks, {Puffs.Count} particle systems, {Sounds.Count} sounds so far.");
        }
    }
    [HarmonyPatch(typeof(Peak.StatusFieldGloom), "TickStatus")]
    internal static class FinalAscentShockFrostGloomTick
    {
        // The field's periodic affliction tick does not run while the trial is in effect.
        private static bool Prefix(Peak.StatusFieldGloom __instance)
        {
            if (!FinalAscentShockFrost.Effective)
            {
                return true;
            }
            FinalAscentShockFrostGloom.Clear(__instance);
            return false;
        }
    }
    [HarmonyPatch(typeof(Peak.StatusFieldGloom), "Update")]
    internal static class FinalAscentShockFrostGloomEntry
    {
        // Setting the entry amount to zero for the update switches off the affliction the field gives on
        // entry; the amount is put back afterwards.
        private static void Prefix(Peak.StatusFieldGloom __instance, out float __state)
        {
            __state = 0f;
            // A zero entry amount leaves __state at zero, so the finalizer writes nothing back.
            if (FinalAscentShockFrost.Effective && ((Peak.StatusFieldBase)__instance).statusAmountOnEntry != 0f)
            {
                FinalAscentShockFrostGloom.Clear(__instance); __state = ((Peak.StatusFieldBase)__instance).statusAmountOnEntry; ((Peak.StatusFieldBase)__instance).statusAmountOnEntry = 0f;
            }
        }
        private static Exception Finalizer(Peak.StatusFieldGloom __instance, float __state, Exception __exception)
        {
            if (__state != 0f) { ((Peak.StatusFieldBase)__instance).statusAmountOnEntry = __state; }
            // Any exception from Update is passed on unchanged, after the amount is restored.
            return __exception;
        }
    }
}
