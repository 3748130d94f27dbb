/*
 * Takes over the client's UpdateCallbackTargets when many target changes are queued and applies
 * them as one batch. Prefix chooses between vanilla and batch by queue size. Apply reads each
 * queued change through reflection and works out the net result. It then rebuilds every callback
 * container list and the EventReceived delegate, commits the target set and clears the queue. If
 * anything throws, Prefix returns true and the original method runs instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(LoadBalancingClient), "UpdateCallbackTargets")]
internal static class FinalAscentCallbackTargets
{
	private const string Tag = "[FinalAscent]";

	/// <summary>
	/// Thresholds: under 16 changes vanilla always runs, and 256 or more always go in bulk; in
	/// between, bulk runs only when changes times targets reaches 300000, so 100 × 3000 qualifies
	/// but 100 × 2000 does not.
	/// </summary>
	private const int Bulk = 256;

	private const int Small = 16;

	private const long WorkMin = 300000L;

	/// <summary>
	/// Read from the first change's type and reused for every later change.
	/// </summary>
	private static FieldInfo _target;

	private static FieldInfo _add;

	private static readonly FieldInfo QueueField = AccessTools.Field(typeof(LoadBalancingClient), "callbackTargetChanges");

	// Guarded like every reflected member below: if a future build renames it,
	// the module falls back to vanilla.
	private static readonly FieldInfo SetField = AccessTools.Field(typeof(LoadBalancingClient), "callbackTargets");

	private static readonly FieldInfo EventField = AccessTools.Field(typeof(LoadBalancingClient), "EventReceived");

	private static readonly string[] ContainerNames;

	static FinalAscentCallbackTargets()
	{
		ContainerNames = new string[6] { "InRoomCallbackTargets", "ConnectionCallbackTargets", "MatchMakingCallbackTargets", "LobbyCallbackTargets", "WebRpcCallbackTargets", "ErrorInfoCallbackTargets" };
	}

	/// <summary>
	/// Returning false skips the original method.
	/// </summary>
	private static bool Prefix(LoadBalancingClient __instance)
	{
		var queue = QueueField?.GetValue(__instance) as ICollection;
		if (queue == null || queue.Count < Small || SetField == null || EventField == null)
		{
			return true;
		}
		if (queue.Count < Bulk)
		{
			var targets = SetField.GetValue(__instance) as HashSet<object>;
			if (targets == null || (long)queue.Count * (long)targets.Count < WorkMin)
			{
				return true;
			}
		}
		try
		{
			Apply(__instance, queue);
			return false;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning((object)("[FinalAscent] Photon callback targets: bulk update failed (" + ex.Message + ") - vanilla's loop takes over."));
			return true;
		}
	}

	private static void Apply(LoadBalancingClient client, ICollection queue)
	{
		var stopwatch = Stopwatch.StartNew();
		var targets = (HashSet<object>)SetField.GetValue(client);
		var changes = new List<KeyValuePair<object, bool>>(queue.Count);
		foreach (var change in queue)
		{
			if (_target == null)
			{
				_target = AccessTools.Field(change.GetType(), "Target");
				_add = AccessTools.Field(change.GetType(), "AddTarget");
			}
			changes.Add(new KeyValuePair<object, bool>(_target.GetValue(change), (bool)_add.GetValue(change)));
		}
		var final = new HashSet<object>(targets);
		var removed = new HashSet<object>();
		var lastAdd = new Dictionary<object, int>();
		var addedCount = 0;
		var removedCount = 0;
		// An add that inserts a target records its queue index; a remove that deletes one drops
		// any recorded add and marks the target removed; other adds and removes change nothing.
		// Example: add A, add B, remove A, add A leaves A and B, appended in the order B then A.
		for (var i = 0; i < changes.Count; i++)
		{
			var key = changes[i].Key;
			if (key == null)
			{
				continue;
			}
			if (changes[i].Value)
			{
				if (final.Add(key))
				{
					lastAdd[key] = i;
					addedCount++;
				}
				continue;
			}
			if (final.Remove(key))
			{
				removed.Add(key);
				lastAdd.Remove(key);
				removedCount++;
			}
		}
		var appended = new List<object>(lastAdd.Count);
		foreach (var entry in lastAdd)
		{
			appended.Add(entry.Key);
		}
		appended.Sort((object a, object b) => lastAdd[a].CompareTo(lastAdd[b]));
		// Appended targets are also stripped, so each ends up exactly once, at the end of its
		// container.
		foreach (var target in appended)
		{
			removed.Add(target);
		}
		foreach (var name in ContainerNames)
		{
			// Fields are looked up by name on each call; absent or non-list ones are skipped.
			if (AccessTools.Field(typeof(LoadBalancingClient), name)?.GetValue(client) is IList container)
			{
				Rebuild(container, removed, appended);
			}
		}
		RebuildEvents(client, removed, appended);
		// The target set is replaced in place only after the containers and events are rebuilt.
		targets.Clear();
		targets.UnionWith(final);
		queue.GetType().GetMethod("Clear")?.Invoke(queue, null);
		// Large batches also shrink the queue and the set, and are logged at info level rather
		// than through Detail.
		if (changes.Count >= 256)
		{
			queue.GetType().GetMethod("TrimExcess", Type.EmptyTypes)?.Invoke(queue, null);
			targets.TrimExcess();
		}
		var message = string.Format("{0} Photon callback targets: {1} queued changes applied in bulk ({2} added, ", "[FinalAscent]", changes.Count, addedCount) + string.Format("{0} removed, {1} targets now) in {2:F1} ms.", removedCount, targets.Count, stopwatch.Elapsed.TotalMilliseconds);
		if (changes.Count >= 256)
		{
			Plugin.Log.LogInfo((object)message);
		}
		else
		{
			Plugin.Detail(message);
		}
	}

	// Drops every departing target and lets every arriving one in. Relative
	// order inside the container is preserved, since callback delivery walks it
	// front to back.
	private static void Rebuild(IList list, HashSet<object> strip, List<object> appended)
	{
		// Appended items that do not match the List element type are left out; with no List<>
		// base, every item goes in. The list is cleared and refilled in place.
		var elementType = ElementOf(list.GetType());
		var rebuilt = new List<object>(list.Count + appended.Count);
		foreach (var item in list)
		{
			if (!strip.Contains(item))
			{
				rebuilt.Add(item);
			}
		}
		foreach (var item in appended)
		{
			if (elementType == null || elementType.IsInstanceOfType(item))
			{
				rebuilt.Add(item);
			}
		}
		list.Clear();
		foreach (var item in rebuilt)
		{
			list.Add(item);
		}
	}

	private static Type ElementOf(Type type)
	{
		for (var current = type; current != null; current = current.BaseType)
		{
			if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(List<>))
			{
				return current.GetGenericArguments()[0];
			}
		}
		return null;
	}

	/// <summary>
	/// A handler is removed only when its target is a stripped IOnEventCallback and its method name
	/// ends in OnEvent; every other handler stays, in order. Each appended IOnEventCallback gets an
	/// OnEvent handler at the end, and an empty result leaves the field null.
	/// </summary>
	private static void RebuildEvents(LoadBalancingClient client, HashSet<object> strip, List<object> appended)
	{
		var current = EventField.GetValue(client) as Delegate;
		var handlers = new List<Delegate>();
		if (current != null)
		{
			foreach (var handler in current.GetInvocationList())
			{
				if (!(handler.Target is IOnEventCallback) || !strip.Contains(handler.Target) || !handler.Method.Name.EndsWith("OnEvent"))
				{
					handlers.Add(handler);
				}
			}
		}
		foreach (var item in appended)
		{
			if (item is IOnEventCallback onEventCallback)
			{
				handlers.Add(new Action<EventData>(onEventCallback.OnEvent));
			}
		}
		EventField.SetValue(client, (handlers.Count == 0) ? null : Delegate.Combine(handlers.ToArray()));
	}
}
