/*
 * While diagnosing, logs one line of haze inputs whenever the observed character enters, settles
 * in, changes special zone in, or has stayed a minute in a Kiln stage (through Tick) or a vanilla
 * volcano zone (through TickVanilla). Both callers pass through Pending, which throttles checks
 * and holds everything while a GPU readback is in flight, then Step, which decides whether a line
 * is due. Write fills the shared builder Line from shader globals, the special zones, the cutout
 * state and two raycast views, then either logs it through Finish or asks for one light-volume
 * texel whose answer appends to Line and logs. Step also leaves the line's reason in _screenWhy,
 * and the caller that takes it through TakeScreenRequest starts ScreenGrab, whose readback logs a
 * binned colour summary of the frame. Ticket counters make late readback answers drop out once a
 * newer request has been made or a wait has been given up.
 */
using System;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// While the observed character is in the Kiln, logs the haze inputs: the sky
    /// colours, the haze and fog globals, the special zones, the bedrock cutout
    /// controls, what the fog amounts to where a view ahead and straight up hits rock,
    /// and the light volume at the camera, read back from the GPU.
    ///
    /// Nothing runs outside the diagnose flag.
    /// </summary>
    internal static class FinalAscentKilnProbe
    {
        /// <summary>
        /// Prefix of every log line this class writes.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Shader property IDs, resolved once and read through Shader.GetGlobal*; the probe only
        /// reads these globals and never sets them.
        /// </summary>
        private static readonly int SkyTop = Shader.PropertyToID("SkyTopColor");
        private static readonly int SkyMid = Shader.PropertyToID("SkyMidColor");
        private static readonly int SkyBottom = Shader.PropertyToID("SkyBottomColor");
        private static readonly int MaxFog = Shader.PropertyToID("MAXFOG");
        private static readonly int SpecialBlend = Shader.PropertyToID("SpecialDayBlend");
        private static readonly int FogAmount = Shader.PropertyToID("HeightFogAmount");
        private static readonly int FogHeight = Shader.PropertyToID("HeightFogHeight");
        private static readonly int GloomSoften = Shader.PropertyToID("GloomSoften");
        private static readonly int DeepFog = Shader.PropertyToID("DeepFogColor");
        private static readonly int LavaHeight = Shader.PropertyToID("LavaHeight");
        private static readonly int LavaAlpha = Shader.PropertyToID("LavaAlpha");
        private static readonly int Haze = Shader.PropertyToID("_GlobalHazeAmount");
        private static readonly int CutPosition = Shader.PropertyToID("FogCutoutPosition");
        private static readonly int CutMin = Shader.PropertyToID("FogCutoutMin");
        private static readonly int CutMax = Shader.PropertyToID("FogCutoutMax");
        private static readonly int CutAmount = Shader.PropertyToID("FogCutoutAmount");
        /// <summary>
        /// Write clears and fills this builder, and Finish or Answer appends the tail and logs it;
        /// a pending readback still owns its content, which is why Pending blocks new writes while
        /// _waiting is set.
        /// </summary>
        private static readonly StringBuilder Line = new StringBuilder(1536);

        private const float Every = 60f;
        private const float Settle = 10f;
        private const float CheckEvery = 0.5f;
        /// <summary>
        /// int.MinValue means "not in a probed area", so the next Step counts as entered;
        /// VanillaKey differs from that reset value, so a vanilla volcano also counts as entered
        /// after a reset.
        /// </summary>
        private static int _stageKey = int.MinValue;
        private const int VanillaKey = int.MinValue + 1;
        /// <summary>
        /// The crater cut AppendCut records for the vanilla comparison that AppendView makes later
        /// in the same Write.
        /// </summary>
        private static Vector3 _vanillaCut;
        private static float _vanillaCutMin, _vanillaCutMax;
        private static bool _hasVanillaCut;
        private static float _nextCheck;
        private static float _nextLine;
        private static float _settleAt;
        /// <summary>
        /// Zone that won when the last line was printed; it is compared against the current winner
        /// to detect a zone change.
        /// </summary>
        private static SpecialDayZone _winner;
        /// <summary>
        /// A zone change is only reported once at least 10 s have passed since the last line.
        /// </summary>
        private const float ChangeGap = 10f;
        private static float _lastLine;
        /// <summary>
        /// Views that hit nothing within 1000 m report "no hit".
        /// </summary>
        private const float RayReach = 1000f;
        /// <summary>
        /// Set while a GPU texel read is pending; after GiveUp seconds Pending closes the line as
        /// timed out.
        /// </summary>
        private static bool _waiting;
        private static float _askedAt;
        internal const float GiveUp = 10f;

        /// <summary>Runs the probe while the rig is in the Kiln. No-op unless diagnosing.</summary>
        internal static void Tick()
        {
            // Pending comes first, so a readback that has been waiting too long is closed even
            // after diagnosing stops or the run ends.
            if (Pending()) { return; }
            if (!Plugin.Diagnosing || !FinalAscentPlace.InRun()
                || Character.observedCharacter == null || MainCamera.instance == null) { return; }
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage == null || stage.Kind != ChainKind.Kiln)
            {
                // Leaving the Kiln resets the key, so coming back logs "entered" again and re-arms
                // the settle timer.
                _stageKey = int.MinValue;
                return;
            }
            // An empty prefix gives reasons like "entered"; TickVanilla passes "vanilla " instead.
            Step(FinalAscentSegments.KeyOf(stage), "");
        }

        // The vanilla handler's own arrival in a volcano, in the legs that run it.
        internal static void TickVanilla()
        {
            if (Pending()) { return; }
            if (!Plugin.Diagnosing || Character.observedCharacter == null || MainCamera.instance == null) { return; }
            // Outside every vanilla volcano zone the weight is zero, which resets the key the same
            // way leaving the Kiln does.
            if (VanillaKilnWeight(Character.observedCharacter.Center) <= 0f) { _stageKey = int.MinValue; return; }
            // One fixed key for all volcano visits, so moving from a Kiln stage to a volcano zone
            // counts as entered.
            Step(VanillaKey, "vanilla ");
        }

        /// <summary>Throttling and the gpu read in flight, shared by both callers.</summary>
        private static bool Pending()
        {
            // Unscaled time keeps the throttle and the timeout running when time scale is zero.
            float now = Time.unscaledTime;
            // While a read is in flight every check is swallowed; on timeout Finish logs the line
            // with its tail and clears _waiting, so a late Answer is ignored.
            if (_waiting) { if (now - _askedAt > GiveUp) { Finish(" | gpu texel timed out"); } return true; }
            if (now < _nextCheck) { return true; }
            _nextCheck = now + CheckEvery;
            return false;
        }

        /// <summary>Prints at most once per change; nothing is captured unless it will be
        /// printed.</summary>
        private static void Step(int key, string prefix)
        {
            float now = Time.unscaledTime;
            // A new key, including the first one after a reset, counts as entering.
            bool entered = key != _stageKey;
            // Settled fires once: the timer must be armed and due, and it is cleared to zero below
            // once the settled line has been printed.
            bool settled = !entered && _settleAt > 0f && now >= _settleAt;
            float areaScale;
            // The winner is computed on every check to spot zone changes; _winner only moves when
            // a line is printed.
            var winner = Winner(Character.observedCharacter.Center, out areaScale);
            // Example: a line at t=100 and a new winner at t=104 print nothing until t=110, when
            // the winner still differs from _winner and the gap is met.
            bool zoneChanged = !entered && !settled && winner != _winner && now - _lastLine >= ChangeGap;
            // With no event the only remaining line is the periodic one, due 60 s after the
            // previous line.
            if (!entered && !settled && !zoneChanged && now < _nextLine) { return; }
            _stageKey = key;
            _winner = winner;
            _lastLine = now;
            _nextLine = now + Every;
            // Entering arms the settle timer; printing the settled line disarms it.
            if (entered) { _settleAt = now + Settle; }
            else if (settled) { _settleAt = 0f; }
            // Priority is entered, then settled, then zone change, then still in, for example
            // "vanilla settled".
            string why = prefix + (entered ? "entered" : settled ? "settled" : zoneChanged ? "zone change" : "still in");
            try
            {
                // The reason is queued before Write, so a screen grab is asked for every printed
                // line, including one whose Write throws.
                _screenWhy = why;
                Write(why);
            }
            catch (Exception e)
            {
                // Reset the pending read and log here, so the next line can still be asked.
                _waiting = false;
                Plugin.Log.LogWarning($"{Tag} Kiln haze probe failed: {e.Message}");
            }
        }

        private static void Write(string why)
        {
            // Camera and observed body positions; the views are cast from the camera.
            Vector3 cam = MainCamera.instance.transform.position;
            Vector3 body = Character.observedCharacter.Center;
            StringBuilder s = Line;
            // Reusing Line is safe only because Pending keeps Write from running while a readback
            // still appends to it.
            s.Length = 0;
            float areaScale;
            var winner = Winner(body, out areaScale);
            s.Append(Tag).Append(" Kiln haze probe (").Append(why).Append("): camera ").Append(V(cam))
                .Append(", observed ").Append(V(body)).Append(" | winner ")
                .Append(winner != null ? "'" + winner.name + "' " + F(areaScale) : "none (plain sky)");
            // Mid sky colour is kept for the fog colour each view reports.
            Color mid = Shader.GetGlobalColor(SkyMid);
            s.Append(" | sky top ").Append(C(Shader.GetGlobalColor(SkyTop)))
                .Append(" mid ").Append(C(mid))
                .Append(" bottom ").Append(C(Shader.GetGlobalColor(SkyBottom)));
            DayNightManager day = DayNightManager.instance;
            if (day != null)
            {
                s.Append(" | profile '").Append(day.currentProfile != null ? day.currentProfile.name : "-")
                 .Append("' -> '").Append(day.newProfile != null ? day.newProfile.name : "-")
                 .Append("', skyBlend ").Append(F(day.specialDaySkyBlend))
                 .Append(", sunBlend ").Append(F(day.specialDaySunBlend))
                 .Append(", sun ").Append(day.sun != null && day.sun.enabled ? F(day.sun.intensity) : "off");
            }
            s.Append(", SpecialDayBlend ").Append(F(Shader.GetGlobalFloat(SpecialBlend)));
            s.Append(", haze ").Append(F(Shader.GetGlobalFloat(Haze)));
            // MAXFOG is the shader global; maxFog is read from AmbienceManager, with -1 standing
            // for a missing manager, which also skips the vanilla comparison in AppendView.
            float maxFog = Shader.GetGlobalFloat(MaxFog);
            float maxFogSim = AmbienceManager.instance != null ? AmbienceManager.instance.maxFog : -1f;
            s.Append(" | MAXFOG ").Append(F(maxFog));
            if (maxFogSim >= 0f) { s.Append(" (maxFog ").Append(F(maxFogSim)).Append(')'); }
            s.Append(" | height fog ").Append(F(Shader.GetGlobalFloat(FogAmount)))
                .Append(" at ").Append(F(Shader.GetGlobalFloat(FogHeight)))
                .Append(" soften ").Append(F(Shader.GetGlobalFloat(GloomSoften)))
                .Append(" deep ").Append(C(Shader.GetGlobalColor(DeepFog)));
            s.Append(" | lava ").Append(F(Shader.GetGlobalFloat(LavaHeight)))
                .Append(" alpha ").Append(F(Shader.GetGlobalFloat(LavaAlpha)));
            AppendZones(s, body);
            s.Append(" | light set ").Append(FinalAscentLightRegions.ShownLabel);
            s.Append(" | reach x").Append(F(FinalAscentFogReach.FactorNow))
                .Append(" inside ").Append(F(FinalAscentFogReach.InsideNow))
                .Append(" kiln ").Append(F(FinalAscentFogReach.KilnNow));

            // AppendCut must run before the views because it sets the crater cut fields they
            // compare against; the vanilla case is told apart by the reason's prefix.
            AppendCut(s, why.StartsWith("vanilla", StringComparison.Ordinal));
            LightVolume volume = LightVolume.Instance();
            Transform head = MainCamera.instance.transform;
            AppendView(s, "fwd", cam, head.forward, volume, mid, maxFog, maxFogSim);
            AppendView(s, "up", cam, Vector3.up, volume, mid, maxFog, maxFogSim);

            // CPU sample of the light volume at the camera.
            if (volume == null) { Finish(" | light n/a (no volume)"); return; }
            // The CPU sample at the camera, logged next to the GPU texel so both can be compared.
            Color cpu = volume.SamplePosition(cam, false);
            s.Append(" | cpu alpha ").Append(F(cpu.a));

            // GPU value at the texel the camera sits in, read back as half floats.
            Texture3D map = volume.lightMapData.Uncompressed;
            // Answer decodes four ushort half floats, so only RGBAHalf maps can be read back.
            if (map == null || !SystemInfo.supportsAsyncGPUReadback || map.format != TextureFormat.RGBAHalf)
            {
                Finish(" | gpu texel n/a");
                return;
            }
            float spacing = volume.raySpacing;
            // The texel is the camera offset from the grid origin over the ray spacing, rounded
            // and clamped; for example 27 m along x with spacing 10 gives 2.7, rounded to texel 3.
            Vector3 cell = (cam - volume.gridOffset) / Mathf.Max(0.01f, spacing);
            int x = Mathf.Clamp(Mathf.RoundToInt(cell.x), 0, map.width - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(cell.y), 0, map.height - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt(cell.z), 0, map.depth - 1);
            // _waiting is set before the request so Pending holds further lines; the ticket is
            // captured by the callback.
            _waiting = true;
            _askedAt = Time.unscaledTime;
            int ticket = ++_ticket;
            AsyncGPUReadback.Request(map, 0, x, 1, y, 1, z, 1, r => Answer(r, ticket));
        }

        /// <summary>
        /// Raised for each texel request; Answer drops any reply whose captured ticket is older.
        /// </summary>
        private static int _ticket;

        /// <summary>
        /// Logs the fog cutout globals and records the crater cut that the vanilla
        /// comparison in each view uses.
        /// </summary>
        private static void AppendCut(StringBuilder s, bool vanilla)
        {
            // The live cutout globals, logged as they stand whatever drives them.
            Vector4 c = Shader.GetGlobalVector(CutPosition);
            s.Append(" | cutout (").Append(F(c.x)).Append(" / ").Append(F(c.y)).Append(" / ").Append(F(c.z))
                .Append(") min ").Append(F(Shader.GetGlobalFloat(CutMin)))
                .Append(" max ").Append(F(Shader.GetGlobalFloat(CutMax)))
                .Append(" amount ").Append(F(Shader.GetGlobalFloat(CutAmount)));
            if (vanilla)
            {
                // For the vanilla handler the comparison uses the fixed crater point with a 200 to
                // 550 range.
                _vanillaCut = FinalAscentKilnCrater.CraterPoint;
                _vanillaCutMin = 200f;
                _vanillaCutMax = 550f;
                _hasVanillaCut = true;
                s.Append(" (vanilla handler)");
                return;
            }
            // Otherwise the comparison only exists once the crater cut is aimed, and it uses that
            // cut's own centre and range.
            _hasVanillaCut = FinalAscentKilnCut.Aimed;
            if (!_hasVanillaCut) { s.Append(", crater cut not aimed"); return; }
            _vanillaCut = FinalAscentKilnCut.Crater;
            _vanillaCutMin = FinalAscentKilnCut.Min;
            _vanillaCutMax = FinalAscentKilnCut.Max;
            s.Append(", crater cut level ").Append(F(FinalAscentKilnCut.Level)).Append("/2 at ").Append(V(_vanillaCut));
        }

        /// <summary>Samples one direction and says what the haze, the cutouts and the
        /// volume look like where it lands.</summary>
        private static void AppendView(StringBuilder s, string name, Vector3 cam, Vector3 dir, LightVolume volume,
            Color mid, float maxFog, float zoneFog)
        {
            s.Append(" | view ").Append(name);
            // The ray starts 1 m along the direction, hits every layer and ignores triggers.
            if (!Physics.Raycast(cam + dir, dir, out RaycastHit hit, RayReach, ~0, QueryTriggerInteraction.Ignore))
            {
                s.Append(" no hit");
                return;
            }
            // Adding the 1 m back gives the distance from the camera, since both directions are
            // unit vectors.
            float d = hit.distance + 1f;
            float fogShare = FinalAscentKilnLook.FogShare(d, maxFog);
            // Cut factor from the live cutout globals at the hit point, multiplied into the fog
            // share below.
            float cutFactor = FinalAscentKilnCrater.CutFactor(Vector3.Distance(hit.point,
                Shader.GetGlobalVector(CutPosition)),
                Shader.GetGlobalFloat(CutMin), Shader.GetGlobalFloat(CutMax), Shader.GetGlobalFloat(CutAmount));
            s.Append(" d ").Append(F(d)).Append(" fog ").Append(F(fogShare))
                .Append(" x cut ").Append(F(cutFactor)).Append(" = ").Append(F(fogShare * cutFactor));
            // What the vanilla zone fog would give after the crater cut, for comparison.
            if (zoneFog > 0f)
            {
                // The vanilla comparison uses the AmbienceManager fog as the ceiling and a fixed
                // cut amount of 0.6.
                float vanillaDistance = FinalAscentKilnLook.FogShare(d, zoneFog);
                float vanillaCut = _hasVanillaCut
                    ? FinalAscentKilnCrater.CutFactor(Vector3.Distance(hit.point, _vanillaCut),
                        _vanillaCutMin, _vanillaCutMax, 0.6f)
                    : 1f;
                s.Append(" (vanilla ").Append(F(vanillaDistance)).Append(" x ").Append(F(vanillaCut))
                    .Append(" = ").Append(F(vanillaDistance * vanillaCut)).Append(')');
            }
            // Without a light volume the view stops after the fog figures.
            if (volume == null) { return; }
            Color sample = volume.SamplePosition(hit.point, false);
            // The lamp part is each colour channel minus the alpha, the same split Answer logs for
            // the GPU texel.
            Color lamp = new Color(sample.r - sample.a, sample.g - sample.a, sample.b - sample.a);
            // Glow fades linearly from 1 at the camera to 0 at 200 m; for example d = 50 gives
            // 0.75.
            float glow = Mathf.Max(0f, 1f - d / 200f);
            s.Append(" lamp ").Append(C(lamp)).Append(" fog colour ").Append(C(mid + lamp * glow));
        }

        private static void Answer(AsyncGPUReadbackRequest request, int ticket)
        {
            // Only the latest request may write; an answer arriving after give-up or
            // for an older line must not touch _waiting or the log.
            if (!_waiting || ticket != _ticket) { return; }
            // A failed or empty readback still closes the line, so _waiting is always cleared.
            if (request.hasError || request.layerCount < 1) { Finish(" | gpu texel failed"); return; }
            // Four ushorts make up one RGBAHalf texel, decoded channel by channel.
            NativeArray<ushort> data = request.GetData<ushort>(0);
            if (data.Length < 4) { Finish(" | gpu texel empty"); return; }
            float r = Mathf.HalfToFloat(data[0]);
            float g = Mathf.HalfToFloat(data[1]);
            float b = Mathf.HalfToFloat(data[2]);
            float a = Mathf.HalfToFloat(data[3]);
            Line.Append(" | gpu texel (").Append(F(r)).Append(", ").Append(F(g)).Append(", ").Append(F(b))
                .Append(", a ").Append(F(a)).Append("), lamp (").Append(F(r - a)).Append(", ").Append(F(g - a))
                .Append(", ").Append(F(b - a)).Append(')');
            // A null tail logs the line exactly as Answer left it.
            Finish(null);
        }

        private static void Finish(string tail)
        {
            if (tail != null) { Line.Append(tail); }
            // Clearing _waiting lets Pending release the next check and makes any later answer a
            // no-op.
            _waiting = false;
            Plugin.Log.LogInfo(Line.ToString());
        }

        // The strongest blend weight of the vanilla volcano zones at the observed
        // character; zero outside all of them.
        private static float VanillaKilnWeight(Vector3 body)
        {
            // Without a manager or zone list, the character counts as outside all volcano zones.
            SpecialDayManager manager = SpecialDayManager.instance;
            if (manager == null || manager.zones == null) { return 0f; }
            float weight = 0f;
            foreach (SpecialDayZone zone in manager.zones)
            {
                // Only non-global zones with this exact name count.
                if (zone == null || zone.globalZone || zone.name != "SpecialDay Volcano") { continue; }
                if (!zone.ObservedCharWithinBounds()) { continue; }
                float distance = Vector3.Distance(body, zone.bounds.ClosestPoint(body));
                // Weight is 1 at the bounds and reaches 0 at half the blend size; blendSize 40 and
                // distance 10 give 1 - 0.25 × 2 = 0.5.
                float area = 1f - (distance / Mathf.Max(0.01f, zone.blendSize)) * 2f;
                weight = Mathf.Max(weight, Mathf.Clamp01(area));
            }
            return weight;
        }

        /// <summary>Every special zone the observed character is inside, with its blend
        /// weight, fog and own light, so the probe can say which one drives the fog.</summary>
        private static void AppendZones(StringBuilder s, Vector3 body)
        {
            // Lists each zone holding the observed character in its bounds with its weight, fog
            // density and light.
            s.Append(" | zones");
            SpecialDayManager manager = SpecialDayManager.instance;
            if (manager == null || manager.zones == null) { s.Append(" n/a"); return; }
            int inside = 0;
            for (int i = 0; i < manager.zones.Length; i++)
            {
                SpecialDayZone zone = manager.zones[i];
                if (zone == null || !zone.ObservedCharWithinBounds()) { continue; }
                float area = 1f;
                // Global zones always weigh 1; the others use the same fall-off as Winner.
                if (!zone.globalZone)
                {
                    float distance = Vector3.Distance(body, zone.bounds.ClosestPoint(body));
                    area = Mathf.Clamp01(1f - (distance / Mathf.Max(0.01f, zone.blendSize)) * 2f);
                }
                // The index is the zone's position in the manager's array.
                s.Append(inside == 0 ? " " : ", ").Append('#').Append(i).Append(" '").Append(zone.name)
                    .Append("' ").Append(F(area)).Append(" fog ").Append(F(zone.fogDensity));
                Light light = zone.specialLight;
                if (light != null)
                {
                    s.Append(" light ").Append(light.enabled ? C(light.color * light.intensity) : "off");
                }
                inside++;
            }
            if (inside == 0) { s.Append(" none"); }
            // The total zone count follows, so "none (of N)" shows how many zones were checked.
            s.Append(" (of ").Append(manager.zones.Length).Append(')');
        }

        /// <summary>Reason of the last probe line, waiting to be handed to a screen grab.</summary>
        private static string _screenWhy;
        /// <summary>
        /// Raised for each screen grab and on give-up; ScreenAnswer drops replies with an older
        /// ticket.
        /// </summary>
        private static int _screenTicket;
        /// <summary>
        /// Size of the downscaled frame; ScreenAnswer hands these dimensions to ScreenSummary.
        /// </summary>
        private const int ScreenW = 64;
        private const int ScreenH = 36;

        /// <summary>Hands over a pending screen request, or null.</summary>
        internal static bool TakeScreenRequest(out string why)
        {
            // Take-once: the reason is cleared, so each printed line yields at most one screen
            // grab.
            why = _screenWhy;
            _screenWhy = null;
            return why != null;
        }

        /// <summary>
        /// Captures the rendered frame, scales it down to a small ARGB32 image, and asks
        /// for a readback that logs the binned hue summary. Returns the small texture,
        /// or null when readback is not available.
        /// </summary>
        internal static RenderTexture ScreenGrab(string why, Action done)
        {
            // Readback needs GPU support, and a screen smaller than the target is not grabbed.
            if (!SystemInfo.supportsAsyncGPUReadback || Screen.width < ScreenW || Screen.height < ScreenH)
            {
                Plugin.Log.LogInfo($"{Tag} Kiln screen probe ({why}): n/a.");
                return null;
            }
            // Full-size temporary target for the capture; it is released in the finally block
            // below.
            RenderTexture full = RenderTexture.GetTemporary(
                Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture small = RenderTexture.GetTemporary(
                ScreenW, ScreenH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Capture the presented frame, then scale it down with a blit.
                ScreenCapture.CaptureScreenshotIntoRenderTexture(full);
                Graphics.Blit(full, small);
            }
            catch
            {
                // On failure the small texture is released and the exception passes to the caller;
                // the full one is released either way.
                RenderTexture.ReleaseTemporary(small);
                throw;
            }
            finally { RenderTexture.ReleaseTemporary(full); }
            int ticket = ++_screenTicket;
            // Read back as RGBA32 so the bytes match ScreenSummary's four bytes per pixel.
            AsyncGPUReadback.Request(small, 0, TextureFormat.RGBA32,
                r => ScreenAnswer(r, why, ticket, done));
            // The small texture is not released here; it goes to the caller.
            return small;
        }

        /// <summary>Called when a screen request never answered, so late readbacks are ignored.</summary>
        internal static void ScreenGaveUp(string why)
        {
            // Bumping the ticket makes a late ScreenAnswer return before doing anything, including
            // calling done.
            _screenTicket++;
            Plugin.Log.LogInfo($"{Tag} Kiln screen probe ({why}): timed out.");
        }

        private static void ScreenAnswer(AsyncGPUReadbackRequest request, string why, int ticket, Action done)
        {
            // A stale answer returns before the try, so done is not invoked for it.
            if (ticket != _screenTicket) { return; }
            try
            {
                if (request.hasError) { Plugin.Log.LogInfo($"{Tag} Kiln screen probe ({why}): readback failed."); return; }
                // Copies the readback into a managed array for ScreenSummary.
                byte[] pixels = request.GetData<byte>(0).ToArray();
                Plugin.Log.LogInfo($"{Tag} Kiln screen probe ({why}): "
                    + FinalAscentKilnLook.ScreenSummary(pixels, ScreenW, ScreenH) + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Kiln screen probe ({why}) failed: {e.Message}"); }
            finally { done(); }
        }

        /// <summary>
        /// Invariant culture and at most three decimals keep log numbers uniform across locales.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => "(" + F(v.x) + " / " + F(v.y) + " / " + F(v.z) + ")";
        private static string C(Color c) => "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ")";

        /// <summary>The special zone with the strongest blend weight at the observed
        /// character. Outside global zones the weight falls off with the distance to the
        /// zone's bounds over half its blend size.</summary>
        private static SpecialDayZone Winner(Vector3 body, out float best)
        {
            // Without a manager or zone list there is no winner and the weight stays 0.
            best = 0f;
            SpecialDayZone winner = null;
            SpecialDayManager manager = SpecialDayManager.instance;
            if (manager == null || manager.zones == null) { return null; }
            foreach (SpecialDayZone zone in manager.zones)
            {
                if (zone == null || !zone.ObservedCharWithinBounds()) { continue; }
                float area = 1f;
                if (!zone.globalZone)
                {
                    float distance = Vector3.Distance(body, zone.bounds.ClosestPoint(body));
                    area = Mathf.Clamp01(1f - (distance / Mathf.Max(0.01f, zone.blendSize)) * 2f);
                }
                // `>=`: when weights tie, the later zone in the list wins.
                if (area > 0f && area >= best) { best = area; winner = zone; }
            }
            // Null when no zone has a weight above zero.
            return winner;
        }
    }
}
