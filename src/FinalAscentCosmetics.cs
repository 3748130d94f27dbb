using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TrueFinalAscent;

/// <summary>
/// Badge rewards as cosmetics: skins, a mouth and an accessory are appended to the game's customisation lists.
///
/// Skins get a pattern painted onto the body material of every renderer that wears them:
///  - BURNT: a tiled burnt pattern with its own hand picture.
///  - STARRY SKY: stars on deep blue; the layers of a borrowed game material are moved over, and the
///    star texture runs as _Texture4.
/// While a skin is worn, the wearer is checked every second - and restored when the game resets the material.
/// </summary>
internal static class FinalAscentCosmetics
{
    private const string Tag = "[FinalAscent]";

    internal static void Install()
    {
        // Each new scene resets the wearer-reset log budget and the once-per-piece "applied"
        // lines, then extends the catalogue of whatever customisation instance the scene brought.
        SceneManager.sceneLoaded += (_, _) => { _watchLogs = 0; Told.Clear(); Ensure(); };
    }

    /// <summary>
    /// Extends the catalogue once per customisation instance: appended, never replaced - the
    /// indexes above it stay what the ids expect.
    /// </summary>
    internal static void Ensure()
    {
        Customization set = Customization.Instance;
        // An instance without skins cannot be extended yet; it is not remembered, so a later call
        // tries again once the skins exist.
        if (set == null || set == _extended || set.skins == null || set.skins.Length == 0) return;
        _extended = set;

        // Skins fall back to the texture of the first game skin as their tile picture when they
        // have no hand of their own; mouths and accessories always bring their own image.
        int added = Append(ref set.skins, Customization.Type.Skin, set.skins[0].texture) +
                    Append(ref set.mouths, Customization.Type.Mouth, null) +
                    Append(ref set.accessories, Customization.Type.Accessory, null);
        if (added > 0) Plugin.Detail($"{Tag} Cosmetics: {added} piece(s) appended - skins {set.skins.Length}, mouths "
                                     + $"{set.mouths.Length}, accessories {set.accessories.Length}.");
    }

    /// <summary>The declared pieces of one type, appended to the list - not inserted.</summary>
    private static int Append(ref CustomizationOption[] list, Customization.Type type, Texture? hand)
    {
        if (list == null) return 0;
        // The old entries keep their positions and new ones go after them, so saved indexes of
        // game pieces still point at the same option.
        var all = new List<CustomizationOption>(list);
        int added = 0;
        foreach (Piece piece in Pieces)
        {
            if (piece.Type != type) continue;
            CustomizationOption option = OptionOf(piece, hand)!;
            // Options are cached per piece, so a second instance gets the same objects; Contains
            // skips one already in the list and keeps the count honest.
            if (option != null && !all.Contains(option)) { all.Add(option); added++; }
        }
        // The array is only swapped when something was added, leaving the game's list untouched
        // otherwise.
        if (added > 0) list = all.ToArray();
        return added;
    }

    /// <summary>The ink the character renders from, instead of the skin tone.</summary>
    internal static Color Ink(Color skin)
    {
        foreach (var piece in Pieces)
            if (piece.Type == Customization.Type.Skin && piece.Ink.a > 0f && piece.Color == skin) return piece.Ink;
        return skin;
    }

    // A wearer reset now and then is not worth a line - only the first few are logged.
    private static FinalAscentCosmeticsWatch? _watch;
    private const int MostWatchLogs = 8;
    private static int _watchLogs;
    private static Customization? _extended;

    private const string CharacterShader = "W/Character";
    private static readonly Dictionary<Material, Material> Originals = new();
    private static readonly Dictionary<Renderer, Piece> WornOn = new();
    private static readonly List<Renderer> Lost = new();
    private static readonly HashSet<string> Told = new();
    private static readonly Color Night = new(0f, 0.004f, 0.016f, 1f);
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int UseSkinTone = Shader.PropertyToID("_UseSkinTone");
    private static readonly int MainTexMovement = Shader.PropertyToID("_MainTexMovement");
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int Tint = Shader.PropertyToID("_Tint");

    // Properties that belong to the character itself - they survive a material move.
    private static readonly string[] KeepColors = { "_SkinColor", "_StatusColor" };
    private static readonly string[] KeepFloats = { "_VertexGhost", "_StatusGlow", "_Opacity",
                                                    "_UseRawVertexColor", "_UseVertexColor", "_VertexColor" };

    /// <summary>
    /// Order here decides the order pieces are appended, and thereby their indexes after the game's
    /// own entries.
    /// </summary>
    private static readonly Piece[] Pieces =
    {
        new() { Key = "burnt", Type = Customization.Type.Skin, Badge = "gascooker",
            Color = new Color(0.22f, 0.14f, 0.1f, 1f), Ink = new Color(0.66f, 0.4f, 0.24f, 1f),
            Pattern = "skin_burnt.png", Hand = "hand_burnt.png" },
        new() { Key = "evilgrin", Type = Customization.Type.Mouth, Badge = "impostor", Image = "evilgrin.png" },
        new() { Key = "smilemask", Type = Customization.Type.Accessory, Badge = "impostor", Image = "smilemask.png" },
        new() { Key = "starrysky", Type = Customization.Type.Skin, Badge = "finalsprinter",
            Color = new Color(0.13f, 0.17f, 0.48f, 1f), Ink = new Color(0.45f, 0.55f, 1f, 1f),
            Hand = "hand_stars.png", Borrow = "M_Scout_Starboy", Twinkle = true },
    };

    private sealed class Piece
    {
        internal string Key = null!;
        internal Customization.Type Type;
        internal string Badge = null!;
        internal Color Color;
        internal Color Ink = Color.clear;
        internal string? Image;
        internal string? Pattern, Hand;
        internal Vector4 Movement;
        internal Texture2D? PatternTex;
        internal bool OwnHand;
        internal bool Twinkle;
        internal string? Borrow;                         // the material the skin layers are borrowed from
        internal Material? BorrowFrom;
        internal CustomizationOption? Option;
        internal bool Tried;
    }

    private static CustomizationOption OptionOf(Piece piece, Texture? hand)
    {
        // Tried makes creation a one-shot: a piece whose badge or picture failed stays missing
        // until the process restarts, instead of retrying on every Ensure.
        if (piece.Option != null || piece.Tried) return piece.Option!;
        piece.Tried = true;

        var badge = FinalAscentBadges.Of(piece.Badge);
        if (badge == null) return null!;

        Texture? main;
        if (piece.Type == Customization.Type.Skin)
        {
            // Skins get their pattern (tiled picture, or the generated star texture) and,
            // when they have one, their own hand picture for the tile.
            piece.PatternTex = piece.Twinkle ? FinalAscentStarSkin.Create(512)
                             : piece.Pattern != null ? Picture(piece.Pattern, true) : null;
            // A hand picture is only loaded when a pattern exists, so OwnHand is false for a skin
            // whose pattern failed.
            Texture2D stamp = piece.PatternTex != null && piece.Hand != null
                            ? Picture(piece.Hand, false) : null;
            piece.OwnHand = stamp != null;
            main = stamp ?? hand;
        }
        else
        {
            main = Picture(piece.Image!, false);
        }

        // Without a tile picture the piece is dropped entirely, and the null keeps it out of the
        // list.
        if (main == null) return null!;

        var option = ScriptableObject.CreateInstance<CustomizationOption>();
        option.name = "FA_" + piece.Type + "_" + piece.Key;
        // The option would otherwise be unloaded as unused between scenes while the cached
        // reference still pointed at it.
        option.hideFlags = HideFlags.DontUnloadUnusedAsset;
        option.type = piece.Type;
        option.texture = main;
        option.requiredAchievement = badge.Type;
        if (piece.Type == Customization.Type.Skin)
        {
            option.color = piece.Color;
            // A skin with its own hand picture shows it untinted in the popup; otherwise the tile
            // is tinted with the ink.
            FinalAscentUnlockPopups.Register(option, "skin.popup",
                piece.OwnHand ? Color.white : Ink(piece.Color), false);
        }
        else FinalAscentUnlockPopups.Register(option, "look.popup", null, true);

        piece.Option = option;
        return option;
    }

    /// <summary>
    /// True when the option is a skin with its own hand picture - its tile must then show the picture untinted.
    /// </summary>
    internal static bool Patterned(CustomizationOption? option)
    {
        var piece = PieceOf(option);
        return piece != null && piece.OwnHand;
    }

    private static Piece? PieceOf(CustomizationOption? option)
    {
        if (option == null) return null;
        foreach (var piece in Pieces)
            if (Equals(piece.Option, option)) return piece;
        return null;
    }

    /// <summary>
    /// Brushes a pattern over the skin renderers, or hands the renderers back to the body shader.
    /// ONE source for every place a skin rules (body, camp doll, locker preview).
    /// </summary>
    internal static void Dress(CustomizationRefs? refs, int skin)
    {
        var set = Customization.Instance;
        if (set == null || refs == null || refs.PlayerRenderers == null) return;

        // An index outside the list, or a game skin, yields no piece and takes the restore path
        // below.
        var piece = skin >= 0 && skin < set.skins.Length ? PieceOf(set.skins[skin]) : null;
        bool wear = piece != null && piece.PatternTex != null;

        foreach (var one in refs.PlayerRenderers)
        {
            if (one == null) continue;
            if (wear)
            {
                // Only renderers that really took the pattern are watched; a renderer on a foreign
                // shader is left alone.
                if (DressOne(one, piece!)) WornOn[one] = piece!;
            }
            else
            {
                WornOn.Remove(one);
                var material = one.material;
                // Restoring needs the saved original; a renderer never painted, or one whose
                // shader changed, is left as it is.
                if (material != null && material.shader != null && material.shader.name == CharacterShader
                    && Originals.TryGetValue(material, out var clean) && clean != null)
                {
                    Move(material, clean);
                    Originals.Remove(material);
                    UnityEngine.Object.Destroy(clean);
                }
            }
        }
    }

    // Brushes a pattern on one renderer - the body shader stays; false hands the renderer back to the game.
    // A renderer already brushed is rebuilt from the untouched original first.
    private static bool DressOne(Renderer one, Piece piece)
    {
        // Reading material clones a shared material into a per-renderer instance, which is what
        // the Originals keys are.
        var material = one.material;        // this renderer's own instance
        if (material == null || material.shader == null || material.shader.name != CharacterShader) return false;

        Originals.TryGetValue(material, out var clean);                         // null when it was never brushed
        // The untouched copy is taken only on first paint; a repaint first moves the original back
        // so layers from an earlier pattern do not pile up.
        if (clean == null)
        {
            // Above 64 entries, originals whose material was destroyed are freed, keeping the map
            // from growing across scenes.
            if (Originals.Count > 64) Prune();
            Originals[material] = new Material(material) { hideFlags = HideFlags.DontSave };
        }
        else Move(material, clean);

        Wear(material, piece);

        if (_watch == null)
        {
            var watcher = new GameObject("FA_CosmeticsWatch");
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            _watch = watcher.AddComponent<FinalAscentCosmeticsWatch>();
        }
        return true;
    }

    /// <summary>
    /// Once per second: rebrushes the wearers whose material deviated, drops the renderers that are gone
    /// and frees the spare originals.
    /// </summary>
    internal static void Watch()
    {
        Lost.Clear();
        // A copy is iterated because DressOne writes to the map through Originals and WornOn may
        // not change while enumerated.
        foreach (var pair in new List<KeyValuePair<Renderer, Piece>>(WornOn))
        {
            // A destroyed renderer compares equal to null in Unity but still works as a key, so it
            // can be removed afterwards.
            if (pair.Key == null) { Lost.Add(pair.Key); continue; }

            // sharedMaterial is read so the check does not create a new instance; a different
            // material than the one recorded means the game swapped it.
            var material = pair.Key.sharedMaterial;
            string deviation = material == null ? "no material"
                             : !Originals.ContainsKey(material) ? "Material replaced by '" + material.name + "'"
                             : Off(material, pair.Value);
            if (deviation != null)
            {
                if (_watchLogs < MostWatchLogs)
                {
                    _watchLogs++;
                    Plugin.Log.LogInfo($"{Tag} Cosmetics: skin '{pair.Value.Key}' on '{pair.Key.name}' deviated ({deviation}) - reset.");
                }
                // Repainting fails when the shader is no longer the body shader; such renderers
                // stop being watched.
                if (!DressOne(pair.Key, pair.Value)) Lost.Add(pair.Key);
            }
        }
        foreach (var renderer in Lost) WornOn.Remove(renderer);
        Sweep();
    }

    // Every original whose material no watched renderer wears any more is dropped.
    private static void Sweep()
    {
        if (Originals.Count == 0) return;
        var live = new HashSet<Material>();
        foreach (var renderer in WornOn.Keys)
        {
            var material = renderer != null ? renderer.sharedMaterial : null;
            if (material != null) live.Add(material);
        }
        var spare = new List<Material>();
        foreach (var material in Originals.Keys)
            if (!live.Contains(material)) spare.Add(material);
        foreach (var material in spare)
        {
            Material clean = Originals[material];
            Originals.Remove(material);
            if (clean != null) UnityEngine.Object.Destroy(clean);
        }
        // The star skin is told which materials are still live so it can drop the ones that are
        // not.
        FinalAscentStarSkin.Keep(live);
    }

    // What on this material is not as the pattern sets it - the watch reapplies only then.
    private static string? Off(Material material, Piece piece)
    {
        if (material.shader == null || material.shader.name != CharacterShader)
            return "Shader " + (material.shader != null ? material.shader.name : "-");
        float skin = material.GetFloat(UseSkinTone);
        if (skin > 0.5f) return "_UseSkinTone " + skin.ToString("0.##");
        Color tint = piece.Twinkle ? Night : Color.white;
        var color = material.GetColor(BaseColor);
        // A summed channel difference over 0.03 counts as changed, which tolerates float rounding
        // in stored colours.
        if (Mathf.Abs(color.r - tint.r) + Mathf.Abs(color.g - tint.g) + Mathf.Abs(color.b - tint.b) > 0.03f)
            return "_BaseColor " + color.r.ToString("0.##") + "/" + color.g.ToString("0.##") + "/" + color.b.ToString("0.##");
        Texture? pattern = material.GetTexture(piece.Twinkle ? "_Texture4" : "_MainTex");
        if (pattern != piece.PatternTex)
            return (piece.Twinkle ? "_Texture4 " : "_MainTex ") + (pattern != null ? pattern.name : "leer");
        return null;
    }

    // With a borrowed material its layers come over and its own texture and extras are switched off;
    // without one the pattern rides _MainTex. _UseSkinTone is off for pattern skins.
    private static void Wear(Material material, Piece piece)
    {
        var borrowed = BorrowFrom(piece);
        if (borrowed != null)
        {
            Move(material, borrowed);
            // The borrowed layers paint the body, so the main texture and the alpha and triplanar
            // extras the borrowed material carries are switched off.
            material.SetTexture(MainTex, null);
            material.SetFloat("_UseTextureAlpha", 0f);
            material.SetFloat("_Stepalphabyvertexcolor", 0f);
            material.SetFloat("_Triplanar2On", 0f);
            material.SetColor("_Color3", new Color(0f, 0.114f, 0.061f, 0f));
            material.SetVector("_Remap1", new Vector4(0.47f, 0.64f, 0f, 0f));
            material.SetColor("_Color1", new Color(0f, 0.02f, 0.019f, 0.16f));
            // The alpha of the borrowed base colour is kept; only its colour becomes the night
            // blue.
            material.SetColor(BaseColor, new Color(Night.r, Night.g, Night.b, borrowed.GetColor(BaseColor).a));
        }
        else
        {
            // Without a borrowed material the stars skin has no main texture; the night colour and
            // the _Texture4 layer below carry it.
            material.SetTexture(MainTex, piece.Twinkle ? null : piece.PatternTex);
            material.SetVector(MainTexMovement, piece.Movement);
            material.SetColor(BaseColor, piece.Twinkle ? Night : Color.white);
        }

        // One line per piece and session.
        if (Told.Add(piece.Key))
            Plugin.Log.LogInfo($"{Tag} Cosmetics: skin '{piece.Key}' applied" + (piece.Borrow == null ? "."
                             : borrowed != null ? ", layers from '" + borrowed.name + "'."
                             : ", no borrowed material ('" + piece.Borrow + "' missing)."));

        // These come after Move because copying properties from the borrowed material would
        // restore its skin tone and tint.
        material.SetFloat(UseSkinTone, 0f);
        material.SetColor(Tint, Color.white);

        if (piece.Twinkle)
        {
            // The stars run as _Texture4 on their own layer.
            material.SetTexture("_Texture4", piece.PatternTex);
            material.SetFloat("_Triplanar4On", 0f);
            material.SetFloat("_UV4", 2f);
            material.SetFloat("_UseHeightMask4", 0f);
            material.SetColor("_Color4", new Color(2.2f, 2.3f, 2.8f, 0.85f));
            material.SetVector("_Remap4", new Vector4(0.12f, 0.5f, 0f, 0f));
            material.SetVector("_Tex4Movement", Vector4.zero);
            FinalAscentStarSkin.Worn(material);
        }
    }

    // Copies all properties of another material, keeping the character's own ones.
    private static void Move(Material material, Material from)
    {
        var colors = new Color[KeepColors.Length];
        var floats = new float[KeepFloats.Length];
        // The character's status and vertex values are saved first because
        // CopyPropertiesFromMaterial overwrites every property.
        for (int i = 0; i < KeepColors.Length; i++) colors[i] = material.GetColor(KeepColors[i]);
        for (int i = 0; i < KeepFloats.Length; i++) floats[i] = material.GetFloat(KeepFloats[i]);

        material.CopyPropertiesFromMaterial(from);

        for (int i = 0; i < KeepColors.Length; i++) material.SetColor(KeepColors[i], colors[i]);
        for (int i = 0; i < KeepFloats.Length; i++) material.SetFloat(KeepFloats[i], floats[i]);
    }

    // The borrowed material: first among the fit options, else among all loaded materials (found once).
    private static Material BorrowFrom(Piece piece)
    {
        // A missing borrowed material is not cached, so the search over all loaded materials runs
        // again on each paint.
        if (piece.Borrow == null) return null!;
        if (piece.BorrowFrom != null) return piece.BorrowFrom;

        var set = Customization.Instance;
        if (set != null && set.fits != null)
            foreach (var option in set.fits)
                if (option != null && option.fitMaterial != null && option.fitMaterial.name == piece.Borrow)
                    return piece.BorrowFrom = option.fitMaterial;

        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            if (material != null && material.name == piece.Borrow)
                return piece.BorrowFrom = material;

        Plugin.Log.LogWarning($"{Tag} Cosmetics: material '{piece.Borrow}' not found - only twinkling stars on the skin.");
        return null!;
    }

    private static void Prune()
    {
        var dead = new List<Material>();
        foreach (var pair in Originals)
            if (pair.Key == null)
            {
                dead.Add(pair.Key);
                if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
            }

        foreach (var material in dead) Originals.Remove(material);
    }

    // Pictures are read raw from the Cosmetics folder beside the plugin - tiled ones repeat with mips
    // and trilinear filtering, the rest are clamped and bilinear.
    private static Texture2D Picture(string file, bool tiled, bool readable = false)
    {
        try
        {
            // The Cosmetics folder is looked up next to the plugin assembly, or the working
            // directory when that has no directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentCosmetics).Assembly.Location) ?? ".", "Cosmetics", file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"{Tag} Cosmetics: Cosmetics/{file} missing - the piece is dropped.");
                return null!;
            }
            // The 2 by 2 size is replaced by LoadImage; mipmaps are only built for tiled pictures.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, tiled) { name = "FA_" + Path.GetFileNameWithoutExtension(file), hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Unless readable is asked for, the pixel copy in CPU memory is released after upload.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), markNonReadable: !readable))
            {
                Plugin.Log.LogWarning($"{Tag} Cosmetics: Cosmetics/{file} not readable - the piece is dropped.");
                return null!;
            }
            texture.wrapMode = tiled ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            texture.filterMode = tiled ? FilterMode.Trilinear : FilterMode.Bilinear;
            return texture;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Tag} Cosmetics: Cosmetics/{file}: {ex.Message} - the piece is dropped.");
            return null!;
        }
    }
}
