using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent;

// Sand mounds drawn over items buried by the sandstorm. Each mound is a
// client-only mesh whose height follows the item's remaining stored count and
// shrinks as the item is dug out; it goes once nothing is left.
internal static class FinalAscentHaboobMounds
{
    private const string Tag = "[FinalAscent] Haboob:";

    // Look for newly buried items at most this often.
    private const float ScanEvery = 0.25f;

    // How long a local mine's prediction stands.
    private const float Hold = 2f;
    private const float RadiusFactor = 1.25f;
    private const float RadiusPad = 0.06f;
    private const float RadiusMin = 0.15f;
    private const float RadiusMax = 1.4f;
    // Mound height as a share of the prop's height, clamped; the least a
    // nearly dug-out mound keeps of it is LowShare.
    private const float HeightShare = 0.85f;
    private const float HeightMin = 0.08f;
    private const float HeightMax = 1f;
    private const float LowShare = 0.35f;
    private const float DigLoud = 1.6f;
    private const float LastLoud = 2.4f;
    private static readonly Color SandTone = new(0.78f, 0.62f, 0.4f, 1f);
    private static readonly int Solid = LayerMask.GetMask("Terrain", "Map");
    private static readonly Dictionary<int, Mound> Mounds = new();
    private static readonly List<Mound> All = new();
    // Reused scan buffer.
    private static readonly List<int> Ids = new();
    private static GameObject _root;
    private static ParticleSystem _puffs;
    private static Mesh _dome;
    private static Material _skin;
    private static Material _grit;
    private static FootStepPlayer _steps;
    // Counts predicted by our own mines on _mineId that no echo has confirmed yet.
    private static readonly List<int> Pending = new();
    private static float _mineAt = -100f;
    private static int _scene;
    private static int _mineId;
    private static float _scanAt;
    private static bool _soundWarned;
    // Last seen hover state, to repaint the prompt the moment it changes.
    private static Item _hover;
    private static int _hoverLeft = -1;

    // The count to show for an item: the smallest of the synced count and our
    // own recent, not yet echoed predictions for it.
    internal static int Predicted(int id, int left)
    {
        // Our predictions count only for the item we mined last and only within Hold seconds of
        // that swing. Otherwise the synced count stands. Example: synced 4, pending {3, 2}, shown
        // 2.
        if (id != _mineId || Time.time - _mineAt > Hold || Pending.Count == 0)
        {
            return left;
        }

        var least = left;
        foreach (var after in Pending)
        {
            least = Mathf.Min(least, after);
        }

        return least;
    }

    // Called when a local swing mines item `id`, leaving `leftAfter`.
    internal static void Mine(int id, int leftAfter)
    {
        // Mining a different item, or mining after the prediction has gone stale, starts a fresh
        // pending list.
        if (id != _mineId || Time.time - _mineAt > Hold)
        {
            Pending.Clear();
        }

        _mineId = id;
        _mineAt = Time.time;
        Pending.Add(leftAfter);
        Effects(id, leftAfter);
    }

    // Called when a synced count for item `id` arrives.
    internal static void Echo(int id, int left)
    {
        // Echoes are matched for up to 4 s after our last mine, twice Hold. A late echo still
        // clears pending entries and still suppresses duplicate effects after the prediction has
        // stopped showing.
        if (id == _mineId && Time.time - _mineAt <= 4f)
        {
            // This is checked before the removal below, which also drops the matching entry.
            var exact = Pending.Contains(left);
            // Predictions at or above the synced count are settled by it.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                // Example: pending {3, 2} and an echo of 3 removes 3 and keeps 2.
                if (Pending[i] >= left)
                {
                    Pending.RemoveAt(i);
                }
            }

            // An exact match is the echo of our own mine, already shown.
            if (exact)
            {
                return;
            }
        }

        // Digs by other players, and counts we did not predict, get their sound and dust here.
        Effects(id, left);
    }

    // Scene changes, live mounds, periodic scanning and the hover state.
    internal static void Tick()
    {
        // A new scene handle means the old mounds belong to a scene that is gone, so every mound
        // is dropped.
        var scene = (int)SceneManager.GetActiveScene().handle;
        if (scene != _scene)
        {
            _scene = scene;
            Clear();
        }

        Live();

        var now = Time.time;
        if (now >= _scanAt)
        {
            _scanAt = now + ScanEvery;
            Scan();
        }

        Hover();
    }

    // Starts the storm's local side when the room already holds a burial record.
    internal static void Wake()
    {
        // && binds tighter than ||. This returns when not in a room, or when neither the
        // apocalypse nor the run is active.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null ||
            !FinalAscentApocalypse.Active && !FinalAscentWeatherApi.RunOpen)
        {
            return;
        }

        object value = null;
        ((Dictionary<object, object>)PhotonNetwork.CurrentRoom.CustomProperties)?.TryGetValue(
            "APXEB", out value);
        // Only a non-empty int array under this key counts as a burial record.
        if (value is int[] { Length: > 0 })
        {
            FinalAscentHaboob.Ensure();
        }
    }

    private static void Clear()
    {
        foreach (var mound in All)
        {
            if (mound.Go != null)
            {
                UnityEngine.Object.Destroy(mound.Go);
            }
        }

        All.Clear();
        Mounds.Clear();
        _hover = null;
        _hoverLeft = -1;
    }

    // Place, reshape, and drop the ones that have nothing left - mined out,
    // picked up, or no longer resting.
    private static void Live()
    {
        // Runs backwards because removal swaps the last entry into slot i. That entry has already
        // been visited, so nothing is skipped, but the order of All is not kept.
        for (var i = All.Count - 1; i >= 0; i--)
        {
            var one = All[i];
            var item = one.Item;
            // An item that is gone, not on the ground, or no longer kinematic reads as 0 left, so
            // its mound goes.
            var left = item != null && item.itemState == ItemState.Ground && item.rig != null && item.rig.isKinematic
                ? FinalAscentHaboobItems.StoredLeft(one.Id)
                : 0;
            if (left <= 0 || one.Go == null)
            {
                if (one.Go != null)
                {
                    UnityEngine.Object.Destroy(one.Go);
                }

                Mounds.Remove(one.Id);
                All[i] = All[All.Count - 1];
                All.RemoveAt(All.Count - 1);
                continue;
            }

            // Re-placed only once the item has moved more than 5 cm (0.0025 is that distance
            // squared).
            if ((item.transform.position - one.At).sqrMagnitude > 0.0025f)
            {
                Place(one);
            }

            // The local prediction is applied on top of the stored count, so our own swing shrinks
            // the mound before the sync arrives.
            left = Predicted(one.Id, left);
            if (left != one.Left)
            {
                one.Left = left;
                Shape(one);
            }
        }
    }

    private static void Scan()
    {
        FinalAscentHaboobItems.BuriedIds(Ids);
        foreach (var id in Ids)
        {
            if (Mounds.ContainsKey(id))
            {
                continue;
            }

            var view = PhotonView.Find(id);
            var item = view != null ? view.GetComponent<Item>() : null;
            if (item != null && item.itemState == ItemState.Ground && item.rig != null && item.rig.isKinematic)
            {
                Make(id, item);
            }
        }
    }

    private static void Make(int id, Item item)
    {
        var skin = Skin();
        if (skin == null)
        {
            return; // No sand material available.
        }

        if (_root == null)
        {
            _root = new GameObject("FA_HaboobMounds");
            // Puffs may hold a dead root's children; rebuild lazily in the new scene.
            _puffs = null;
        }

        var go = new GameObject("FA_HaboobMound");
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = Dome();
        var drawn = go.AddComponent<MeshRenderer>();
        drawn.sharedMaterial = skin;
        drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        drawn.receiveShadows = true;

        // Left = -1 draws the mound full at first, and it differs from any real count. The first
        // Live pass therefore always reshapes it to the true count.
        var one = new Mound { Id = id, Item = item, Go = go, Left = -1 };
        Place(one);
        Mounds[id] = one;
        All.Add(one);
    }

    private static void Place(Mound one)
    {
        var item = one.Item;
        one.At = item.transform.position;
        var bounds = FinalAscentHaboobItems.Box(item);
        // The real ground under the prop, so the pile stands on it and leans
        // with the slope.
        var top = new Vector3(bounds.center.x, bounds.max.y + 0.5f, bounds.center.z);
        // If the ray misses, the pile sits at the bottom of the bounds and stands upright. The ray
        // starts 0.5 above the prop's top and reaches 2.5 below its bottom.
        var ground = bounds.min.y;
        var normal = Vector3.up;
        if (Physics.Raycast(top, Vector3.down, out var hit, bounds.size.y + 3f, Solid, QueryTriggerInteraction.Ignore))
        {
            ground = hit.point.y;
            normal = hit.normal;
        }

        // Example: extents x 0.4 and z 0.3 give 0.4 * 1.25 + 0.06 = 0.56, which is inside 0.15 to
        // 1.4.
        one.Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) * RadiusFactor + RadiusPad,
            RadiusMin, RadiusMax);
        // Example: a prop top 0.5 above the ground gives 0.5 * 0.85 + 0.04 = 0.465.
        one.Height = Mathf.Clamp((bounds.max.y - ground) * HeightShare + 0.04f, HeightMin, HeightMax);
        // A turn fixed per id, so a mound looks the same each time it is re-placed.
        var twist = (one.Id * 47) % 360;
        // Tilts 70% of the way toward the ground normal, not fully onto the slope.
        var lean = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 0.7f);
        var go = one.Go.transform;
        // The centre of the prop's footprint, on the ground.
        go.SetPositionAndRotation(new Vector3(bounds.center.x, ground, bounds.center.z),
            lean * Quaternion.Euler(0f, twist, 0f));
        Shape(one);
    }

    // Height follows the remaining count.
    private static void Shape(Mound one)
    {
        var left = one.Left < 0 ? 5 : one.Left;
        // The share falls linearly from 1 at 5 left to LowShare at 1 left. Example: 3 left gives
        // lerp(0.35, 1, 0.5) = 0.675. Counts above 5 clamp to full.
        var share = Mathf.Lerp(LowShare, HeightMax, Mathf.Clamp01((left - 1f) / Mathf.Max(1, 5 - 1)));
        one.Go.transform.localScale = new Vector3(one.Radius, one.Height * share, one.Radius);
    }

    private static void Hover()
    {
        var hovered = Character.localCharacter != null && Interaction.instance != null
            ? Interaction.instance.currentHovered as Item
            : null;
        var left = hovered != null && FinalAscentHaboobItems.Shown(hovered, out var value) ? value : -1;
        // The game caches the prompt per item, so repaint it when the count
        // changes under the same hovered item.
        if (hovered == _hover && left != _hoverLeft && GUIManager.instance != null)
        {
            GUIManager.instance.RefreshInteractablePrompt();
        }

        _hover = hovered;
        _hoverLeft = left;
    }

    // How far the hovered mound has been dug, out of five; 0 draws nothing.
    internal static float Ring()
    {
        if (_hover == null || _hoverLeft < 0)
        {
            return 0f;
        }

        // Example: 2 left gives 3 swings and a fill of 0.6. Five or more left shows no ring.
        var swings = 5 - _hoverLeft;
        return swings <= 0 ? 0f : Mathf.Clamp01(swings / 5f);
    }

    // Sound and a dust cloud at the mound, or at the prop itself when no mound
    // is drawn; louder and bigger for the last dig.
    private static void Effects(int id, int left)
    {
        Vector3 at;
        if (Mounds.TryGetValue(id, out var mound) && mound.Go != null)
        {
            // The effects come from 0.6 of the mound's scaled height, along its tilted up axis.
            at = mound.Go.transform.position + mound.Go.transform.up * (mound.Go.transform.localScale.y * 0.6f);
        }
        else
        {
            var view = PhotonView.Find(id);
            var item = view != null ? view.GetComponent<Item>() : null;
            if (item == null)
            {
                return;
            }

            at = item.Center();
        }

        var last = left <= 0;
        Sound(at, last ? LastLoud : DigLoud);
        // The last dig uses 34 particles at strength 1.4 (RadiusMax); other digs use 14 at
        // strength 1.
        Puff(at, last ? 34 : 14, last ? RadiusMax : 1f);
    }

    // The game's own sand step sounds, falling back to the default steps.
    private static void Sound(Vector3 at, float loud)
    {
        if (SFX_Player.instance == null || MainCamera.instance == null)
        {
            return;
        }

        var steps = Steps();
        var cards = steps != null ? steps.surfaceLookup : null;
        // Beach sand is preferred when it has clips; otherwise the default step set is used.
        var card = cards == null
            ? null
            : cards.beachSand != null && cards.beachSand.Length > 0 ? cards.beachSand : cards.stepDefault;
        if (card == null || card.Length == 0)
        {
            // Warns once per session, not on every dig.
            if (!_soundWarned)
            {
                _soundWarned = true;
                Plugin.Log.LogWarning($"{Tag} no sand step sounds found - digging stays silent.");
            }

            return;
        }

        // Every clip in the set plays at once.
        foreach (var sound in card)
        {
            if (sound != null)
            {
                SFX_Player.instance.PlaySFX(sound, at, null, null, loud, false);
            }
        }
    }

    // A little cloud of sand thrown up by the dig.
    private static void Puff(Vector3 at, int count, float strength)
    {
        var system = Puffs();
        if (system == null)
        {
            return;
        }

        for (var i = 0; i < count; i++)
        {
            // The spread radius is up to 1.6 at strength 1. Start positions are scaled by 0.08, so
            // they sit within about 0.13 of the point, while the full spread drives the sideways
            // speed.
            var spread = UnityEngine.Random.insideUnitCircle * DigLoud * strength;
            system.Emit(new ParticleSystem.EmitParams
            {
                position = at + new Vector3(spread.x, 0f, spread.y) * HeightMin,
                velocity = new Vector3(spread.x, UnityEngine.Random.Range(1.5f, 3.2f) * strength,
                    spread.y),
                startSize = UnityEngine.Random.Range(0.03f, HeightMin),
                startLifetime = UnityEngine.Random.Range(0.5f, 0.9f),
                startColor = Color.Lerp(SandTone, SandTone * 0.8f, UnityEngine.Random.value)
            }, 1);
        }
    }

    private static FootStepPlayer Steps()
    {
        // Unity's == treats a destroyed component as null, so the lookup reruns after the player
        // object is gone.
        if (_steps != null)
        {
            return _steps;
        }

        var character = Character.localCharacter;
        _steps = character != null ? character.GetComponentInChildren<FootStepPlayer>(true) : null;
        if (_steps == null)
        {
            _steps = UnityEngine.Object.FindAnyObjectByType<FootStepPlayer>();
        }

        return _steps;
    }

    // The game's own sand material, or a plain sand-coloured one.
    private static Material Skin()
    {
        if (_skin != null)
        {
            return _skin;
        }

        var steps = Steps();
        // Desert sand is preferred, then beach sand.
        var ground = steps != null ? steps.desertSand != null ? steps.desertSand : steps.beachSand : null;
        if (ground == null)
        {
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null)
            {
                // Not cached, so a later Make tries again.
                return null;
            }

            ground = new Material(lit) { name = "FA_HaboobSand" };
            ground.SetColor("_BaseColor", SandTone);
        }

        _skin = ground;
        Plugin.Log.LogInfo($"{Tag} burial mounds in material '{ground.name}' ({ground.shader.name}).");
        return _skin;
    }

    // A shared dome of radius 1 and height 1 with wavy sides and a sunken
    // foot ring, scaled per mound.
    private static Mesh Dome()
    {
        if (_dome != null)
        {
            return _dome;
        }

        // Vertex 0 is the apex, followed by 7 rings of 18: levels 1 to 6 form the dome and level 7
        // is the sunken foot ring. That makes 127 vertices.
        const int ring = 18;
        const int peaks = 3;
        var vertices = new List<Vector3> { Vector3.up };
        for (var level = 1; level <= 7; level++)
        {
            for (var k = 0; k < ring; k++)
            {
                var angle = Mathf.PI * 2f * k / ring;
                // The wobble moves each ring point by at most 8% (HeightMin) of its radius.
                var wobble = 1f + HeightMin *
                             Mathf.Sin(angle * peaks + level) * Mathf.Cos(angle * 2f - level * 0.7f);
                float r, y;
                if (level <= 6)
                {
                    var t = level / 6f;
                    r = t * wobble;
                    // At t = 1 this gives y = 0, so ring 6 sits on the ground at radius 1.
                    y = Mathf.Pow(1f - t * t, 0.6f);
                }
                else
                {
                    // The foot ring reaches past the rim and under the ground, so no gap shows on
                    // slopes.
                    r = 1.15f * wobble;
                    y = -0.35f;
                }

                vertices.Add(new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r));
            }
        }

        var triangles = new List<int>();
        for (var k = 0; k < ring; k++)
        {
            const int first = 1;
            // The apex fan closes the top over ring 1, wound so its faces point outward.
            triangles.Add(0);
            triangles.Add(first + (k + 1) % ring);
            triangles.Add(first + k);
        }

        // Six bands join ring level + 1 to ring level + 2. The last band runs from the rim down to
        // the foot ring.
        for (var level = 0; level < 6; level++)
        {
            var lower = 1 + level * ring;
            var upper = lower + ring;
            for (var k = 0; k < ring; k++)
            {
                var next = (k + 1) % ring;
                triangles.Add(lower + k);
                triangles.Add(lower + next);
                triangles.Add(upper + k);

                triangles.Add(lower + next);
                triangles.Add(upper + next);
                triangles.Add(upper + k);
            }
        }

        var uvs = new Vector2[vertices.Count];
        var colors = new Color[vertices.Count];
        for (var i = 0; i < vertices.Count; i++)
        {
            // A top-down projection maps radius 1 onto 0 to 1. The foot ring at 1.15 falls
            // slightly outside that range.
            uvs[i] = new Vector2(vertices[i].x * 0.5f + 0.5f, vertices[i].z * 0.5f + 0.5f);
            colors[i] = Color.white;
        }

        // One mesh is shared by all mounds and kept across scenes; Clear never destroys it.
        var mesh = new Mesh { name = "FA_HaboobMound", hideFlags = HideFlags.HideAndDontSave };
        mesh.SetVertices(vertices);
        mesh.uv = uvs;
        mesh.uv2 = uvs;
        mesh.colors = colors;
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        _dome = mesh;
        return mesh;
    }

    // The particle system the dig dust is emitted from, built on first use.
    private static ParticleSystem Puffs()
    {
        if (_puffs != null)
        {
            return _puffs;
        }

        if (_grit == null)
        {
            _grit = FinalAscentGrit.Cloth();
            if (_grit == null)
            {
                return null;
            }

            _grit.name = "FA_HaboobDigGrit";
        }

        if (_root == null)
        {
            _root = new GameObject("FA_HaboobMounds");
        }

        var go = new GameObject("FA_HaboobDigPuff");
        go.transform.SetParent(_root.transform, false);
        var system = go.AddComponent<ParticleSystem>();
        // Particles only come from Emit calls, so emission, shape and play-on-awake are all off.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.startSpeed = 0f;
        main.gravityModifier = 1.2f;
        main.maxParticles = 300;
        // World space keeps the dust where it was thrown.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        var fading = system.colorOverLifetime;
        fading.enabled = true;
        fading.color = new ParticleSystem.MinMaxGradient(fade);
        var part = go.GetComponent<ParticleSystemRenderer>();
        part.renderMode = ParticleSystemRenderMode.Billboard;
        part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        part.receiveShadows = false;
        part.sharedMaterial = _grit;
        FinalAscentFlood.OverWater(part, true);
        system.Play();
        _puffs = system;
        return system;
    }

    private sealed class Mound
    {
        internal int Id;
        internal Item Item;
        internal GameObject Go;
        internal Vector3 At;
        internal float Radius;
        internal float Height;
        internal int Left;
    }
}

// Shows how far a hovered mound has been dug in the item progress ring when
// the game itself draws nothing there.
[HarmonyPatch(typeof(UI_UseItemProgress), "UpdateFillAmount")]
internal static class FinalAscentHaboobRing
{
    private static bool Prepare()
    {
        // The patch is skipped when the method cannot be found.
        return AccessTools.Method(typeof(UI_UseItemProgress), "UpdateFillAmount") != null;
    }

    // Only takes over when the game left the ring empty.
    private static void Postfix(UI_UseItemProgress __instance, ref bool __result)
    {
        // A true result means the game already drew its own fill, which is left alone.
        if (__result || __instance.fill == null)
        {
            return;
        }

        var ring = FinalAscentHaboobMounds.Ring();
        if (ring > 0f)
        {
            __instance.fill.fillAmount = ring;
            __result = true;
        }
    }
}

// An item turning kinematic may be a buried one; wake the mounds so a storm
// already in progress gets drawn.
[HarmonyPatch(typeof(Item), nameof(Item.SetKinematicRPC))]
internal static class FinalAscentHaboobWake
{
    private static void Postfix(bool value)
    {
        // Only an item becoming kinematic can be a fresh burial.
        if (value)
        {
            FinalAscentHaboobMounds.Wake();
        }
    }
}
