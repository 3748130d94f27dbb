using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Remembers global shader settings the sky rewrites, so they can be put back exactly as the game
/// had them - and restores nothing unless something was changed.
/// </summary>
internal sealed class FinalAscentLedger
{
    readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    readonly Dictionary<int, Color> _colours = new Dictionary<int, Color>();
    /// <summary>
    /// Names are shared by both dictionaries, keyed by property id, and are used only for the log.
    /// </summary>
    readonly Dictionary<int, string> _names = new Dictionary<int, string>();

    /// <summary>Set a global float, remembering what it was the FIRST time.</summary>
    internal void SetFloat(string name, float value)
    {
        int id = Shader.PropertyToID(name);
        // Only the first write records the original. Later writes keep it, so `Return` restores
        // the game's value and not an intermediate one.
        if (!_floats.ContainsKey(id)) { _floats[id] = Shader.GetGlobalFloat(id); _names[id] = name; }
        Shader.SetGlobalFloat(id, value);
    }

    /// <summary>
    /// Set a global colour and remember what it was the first time; setting it again later does
    /// not replace the remembered original.
    /// </summary>
    internal void SetColor(string name, Color value)
    {
        int id = Shader.PropertyToID(name);
        if (!_colours.ContainsKey(id)) { _colours[id] = Shader.GetGlobalColor(id); _names[id] = name; }
        Shader.SetGlobalColor(id, value);
    }

    /// <summary>
    /// What a global colour held before this ledger touched it - the caller's own value when nothing
    /// was written yet.
    /// </summary>
    internal Color Was(string name, Color ifNew) =>
        _colours.TryGetValue(Shader.PropertyToID(name), out Color was) ? was : ifNew;

    /// <inheritdoc cref="Was(string, Color)"/>
    internal float Was(string name, float ifNew) =>
        _floats.TryGetValue(Shader.PropertyToID(name), out float was) ? was : ifNew;

    /// <summary>Did anything get changed?</summary>
    internal bool Anything => _floats.Count > 0 || _colours.Count > 0;

    /// <summary>Put back what was changed - and nothing at all when nothing was changed.</summary>
    internal void Return(string tag)
    {
        // When nothing was set, no global is touched, so the game's own later changes survive.
        if (!Anything) return;
        string did = "";
        foreach (var pair in _floats)
        {
            // A property written through both `SetFloat` and `SetColor` is restored as a float
            // first, then as a colour.
            Shader.SetGlobalFloat(pair.Key, pair.Value);
            did += (did.Length > 0 ? ", " : "") + _names[pair.Key] + "=" + pair.Value.ToString("0.###");
        }
        foreach (var pair in _colours)
        {
            Shader.SetGlobalColor(pair.Key, pair.Value);
            did += (did.Length > 0 ? ", " : "") + _names[pair.Key];
        }
        // Clearing makes the next `Set…` capture the values current at that moment as the new
        // originals.
        _floats.Clear();
        _colours.Clear();
        _names.Clear();
        Plugin.Log.LogInfo($"{tag} restored: {did}.");
    }
}
