/*
 * Exposes the game's weather to other mods. Start and Stop pass an owner, a weather key and an
 * optional TfaWeatherParams to FinalAscentWeatherApi and return its TfaWeatherResult. The
 * read-only queries turn FinalAscentWeather's applied fields into empty strings when they are
 * null. Raise gives a TfaWeatherChange to each Changed subscriber in turn, so a handler that
 * throws does not stop the others.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent.Api;

public enum TfaWeatherResult : int
{
    Started,
    Updated,
    Unchanged,
    Stopped,
    NothingToStop,
    NotHost,
    NotAllowed,
    UnknownWeather,
    WrongTime,
    Unavailable,
    Busy,
    BadOwner
}

public sealed class TfaWeatherParams
{
    public float? Seconds { get; set; }
    public int? Tier { get; set; }
    public bool? Warn { get; set; }
    public float? Level { get; set; }

    /// <summary>
    /// Named extra values. Put rebuilds the map if a caller set it to null.
    /// </summary>
    public Dictionary<string, object> Values { get; set; } = new();

    public bool Sound { get; set; } = true;
    public bool Harm { get; set; } = true;

    public TfaWeatherParams With(string name, float value) => Put(name, value);
    public TfaWeatherParams With(string name, int value) => Put(name, value);
    public TfaWeatherParams With(string name, bool value) => Put(name, value);
    public TfaWeatherParams With(string name, string value) => Put(name, value);

    private TfaWeatherParams Put(string name, object value)
    {
        if (Values == null) Values = new();
        // A null or empty name is ignored, and a repeated name overwrites the earlier value. Every
        // With returns the same instance, so calls chain, for example new
        // TfaWeatherParams().With("a", 1).With("a", 2f) leaves "a" set to 2f.
        if (!string.IsNullOrEmpty(name)) Values[name] = value;
        return this;
    }
}

public sealed class TfaWeatherChange
{
    internal TfaWeatherChange(string from, string to, string owner)
    {
        From = from ?? "";
        To = to ?? "";
        Owner = owner ?? "";
    }

    public string From { get; }
    public string To { get; }
    public string Owner { get; }
    /// <summary>
    /// The constructor maps a null owner to "", so this needs no null check.
    /// </summary>
    public bool ByMod => Owner.Length > 0;
}

public static class TfaWeather
{
    public static event Action<TfaWeatherChange> Changed;
    /// <summary>
    /// Handlers that have already thrown. Only a handler's first failure is logged.
    /// </summary>
    private static readonly HashSet<Delegate> Failed = new();

    /// <summary>
    /// Reading this has a side effect: it calls MarkUsed before returning 1.
    /// </summary>
    public static int ApiVersion { get { FinalAscentWeatherApi.MarkUsed(); return 1; } }

    public static string Current => FinalAscentWeather.Applied ?? "";

    public static string ModWeather => FinalAscentWeather.AppliedApi ?? "";
    public static string ModOwner => FinalAscentWeather.AppliedApiOwner ?? "";

    /// <summary>
    /// The key matches either the applied weather or the mod-applied weather. A null or empty key
    /// gives false.
    /// </summary>
    public static bool IsRunning(string key) =>
        !string.IsNullOrEmpty(key) && (key == FinalAscentWeather.Applied || key == FinalAscentWeather.AppliedApi);

    public static bool IsUnderWater(Vector3 point) => FinalAscentFlood.Covers(point);

    internal static void Raise(TfaWeatherChange change)
    {
        // The event is copied to a local first, so an unsubscribe during the raise cannot null it
        // between the check and the loop.
        Action<TfaWeatherChange> callback = Changed;
        if (callback == null) return;
        foreach (Delegate d in callback.GetInvocationList())
        {
            try { ((Action<TfaWeatherChange>)d)(change); }
            catch (Exception e)
            {
                // Add returns false for a delegate already in the set, so a handler that keeps
                // failing is logged only once.
                if (!Failed.Add(d)) continue;
                Plugin.Log.LogWarning($"[FinalAscent] TfaWeather.Changed: Handler {d.Method.DeclaringType?.FullName}.{d.Method.Name} threw: {e}");
            }
        }
    }

    public static TfaWeatherResult Start(string owner, string key, TfaWeatherParams values = null) =>
        FinalAscentWeatherApi.Start(owner, key, values);

    public static TfaWeatherResult Stop(string owner) => FinalAscentWeatherApi.Stop(owner);

}
