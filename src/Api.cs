/*
 * Gives other plugins a read-only view of the pairs and events about pair changes. Each query
 * returns a neutral answer (Role.None, false or null) when the mod is not enabled or when the
 * internal lookup throws; the exception goes to Guard.Report instead of reaching the caller. Code
 * elsewhere raises the events through the internal Raise methods, which run each subscriber on its
 * own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Net;

namespace BetterCoop;

public static class Api
{
    /// <summary>
    /// Being a const, this value is copied into callers when they compile, so a caller keeps the
    /// number it was built against.
    /// </summary>
    public const int ApiVersion = 1;

    /// <summary>
    /// True only once patching has succeeded and while RoomProtocol.Resting is false; every query
    /// checks it, so callers see no pairs otherwise.
    /// </summary>
    public static bool Enabled => Plugin.Patched && !RoomProtocol.Resting;

    public static event Action? PairsChanged;
    public static event Action<PairChange>? PairChangeStarting;
    public static event Action<PairChange>? PairChangeFinished;

    public static Role RoleOf(Character character)
    {
        try
        {
            if (!Enabled) return Role.None;
            // Any PairRole other than Carrier or Rider maps to None.
            return PairRoster.RoleOf(character) switch
            {
                PairRole.Carrier => Role.Carrier,
                PairRole.Rider => Role.Rider,
                _ => Role.None,
            };
        }
        catch (Exception exception)
        {
            Guard.Report("Api.RoleOf", exception);
            // A failure reads as "not paired" to the caller.
            return Role.None;
        }
    }

    public static bool TryGetPartner(Character character, [NotNullWhen(true)] out Character? partner)
    {
        // Set before the try so the out value is null on every false path: disabled, no partner,
        // or an exception.
        partner = null;
        try
        {
            if (Enabled && PairRoster.TryGetPartner(character, out Character found))
            {
                partner = found;
                return true;
            }
        }
        catch (Exception exception)
        {
            Guard.Report("Api.TryGetPartner", exception);
        }
        return false;
    }

    /// <summary>
    /// A character that is not a Rider is its own body, so an unpaired character gives itself and
    /// true; a Rider gives its partner, or false with null if the partner lookup fails.
    /// </summary>
    public static bool TryGetSharedBody(Character character, [NotNullWhen(true)] out Character? body)
    {
        body = null;
        if (character == null) return false;
        // When the mod is disabled RoleOf returns None, so the character itself is returned.
        if (RoleOf(character) != Role.Rider)
        {
            body = character;
            return true;
        }
        return TryGetPartner(character, out body);
    }

    internal static void RaisePairsChanged() => Raise(PairsChanged, nameof(PairsChanged));

    internal static void RaisePairChangeStarting(OperationKind kind) =>
        Raise(PairChangeStarting, ChangeOf(kind), nameof(PairChangeStarting));

    internal static void RaisePairChangeFinished(OperationKind kind) =>
        Raise(PairChangeFinished, ChangeOf(kind), nameof(PairChangeFinished));

    /// <summary>
    /// Any OperationKind other than the three listed is reported as Shuffle.
    /// </summary>
    private static PairChange ChangeOf(OperationKind kind) => kind switch
    {
        OperationKind.RoleSwap => PairChange.RoleSwap,
        OperationKind.LatePairing => PairChange.LatePairing,
        OperationKind.PairAssignment => PairChange.Assignment,
        _ => PairChange.Shuffle,
    };

    // Each handler runs on its own, so one failing subscriber cannot stop the others.
    private static void Raise(Action? handlers, string name)
    {
        // A null event becomes an empty list, so raising with no subscribers does nothing.
        foreach (Delegate handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action)handler).Invoke();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"A handler of Api.{name} threw: {exception}");
            }
        }
    }

    private static void Raise(Action<PairChange>? handlers, PairChange change, string name)
    {
        foreach (Delegate handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action<PairChange>)handler).Invoke(change);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"A handler of Api.{name} threw: {exception}");
            }
        }
    }

    public enum PairChange
    {
        Shuffle = 0,
        RoleSwap = 1,
        LatePairing = 2,
        Assignment = 3,
    }

    public enum Role
    {
        None = 0,
        Carrier = 1,
        Rider = 2,
    }
}
