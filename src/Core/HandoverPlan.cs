using System;
using System.Collections.Generic;

namespace BetterCoop.Core
{
    /// <summary>One member's part of a handover: who takes the statuses, whose they came from, the place
    /// to drop them, the statuses themselves, and the stamina and extra stamina set down with them.</summary>
    internal sealed class HandoverEntry
    {
        public HandoverEntry(int carrier, int source, float[] place, float[] statuses, float stamina, float extraStamina)
        {
            Carrier = carrier;
            Source = source;
            Place = place;
            Statuses = statuses;
            Stamina = stamina;
            ExtraStamina = extraStamina;
        }

        public int Carrier { get; }
        public int Source { get; }
        public float[] Place { get; }
        public float[] Statuses { get; }
        public float Stamina { get; }
        public float ExtraStamina { get; }
        /// <summary>
        /// Encode gives every member the first entry's status length, so in one plan either every
        /// member takes statuses or none does.
        /// </summary>
        public bool TakesStatuses => Statuses.Length > 0;
    }

    /// <summary>
    /// What a shuffle does to its members, as one message: who takes whose statuses where, who is moved where,
    /// and what both are set down with.
    /// </summary>
    internal sealed class HandoverPlan
    {
        /// <param name="movesPlaces">Whether members move to other places.</param>
        public HandoverPlan(int id, bool movesPlaces, IReadOnlyList<HandoverEntry> entries)
        {
            Id = id;
            MovesPlaces = movesPlaces;
            Entries = entries;
        }

        public int Id { get; }
        public bool MovesPlaces { get; }
        public IReadOnlyList<HandoverEntry> Entries { get; }

        /// <summary>This member's part; <c>null</c> if the plan does not name them.</summary>
        public HandoverEntry For(int carrier)
        {
            foreach (HandoverEntry entry in Entries)
            {
                if (entry.Carrier == carrier) return entry;
            }
            return null;
        }

        /// <summary><c>[Id, MovesPlaces, StatusLength, Carriers, Sources, Place[3n], Statuses[Ln], Stamina[2n]]</c>;
        /// every member's statuses are [Length] long, so one length serves them all.</summary>
        public object[] Encode()
        {
            int n = Entries.Count;
            // A plan with no entries goes out with a status length of zero and empty arrays.
            int length = n == 0 ? 0 : Entries[0].Statuses.Length;
            int[] carriers = new int[n];
            int[] sources = new int[n];
            float[] places = new float[n * 3];
            float[] statuses = new float[n * length];
            float[] stamina = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                HandoverEntry entry = Entries[i];
                carriers[i] = entry.Carrier;
                sources[i] = entry.Source;
                // Every Place must hold at least three values, because three are copied per
                // member.
                Array.Copy(entry.Place, 0, places, i * 3, 3);
                Array.Copy(entry.Statuses, 0, statuses, i * length, length);
                stamina[i * 2] = entry.Stamina;
                stamina[i * 2 + 1] = entry.ExtraStamina;
            }
            return new object[] { Id, MovesPlaces, length, carriers, sources, places, statuses, stamina };
        }

        /// <summary>The plan, or <c>null</c> if the wire form is corrupt.</summary>
        public static HandoverPlan Decode(object value)
        {
            // Slots must match Encode's order: id, flag, length, then the five arrays.
            if (!(value is object[] message) || message.Length != 8) return null;
            if (!(message[0] is int id) || !(message[1] is bool movesPlaces) || !(message[2] is int length))
            {
                return null;
            }
            if (!(message[3] is int[] carriers) || !(message[4] is int[] sources)
                || !(message[5] is float[] places) || !(message[6] is float[] statuses)
                || !(message[7] is float[] stamina))
            {
                return null;
            }
            int n = carriers.Length;
            // The caps of 64 members and 64 statuses keep the statuses array to at most 4096
            // floats, so n * length cannot overflow. NaN or infinite values reject the whole plan.
            if (n > 64 || length < 0 || length > 64 || sources.Length != n
                || places.Length != n * 3 || statuses.Length != n * length || stamina.Length != n * 2
                || !WireLimits.AllFinite(places) || !WireLimits.AllFinite(statuses)
                || !WireLimits.AllFinite(stamina))
            {
                return null;
            }
            List<HandoverEntry> decoded = new List<HandoverEntry>(n);
            for (int i = 0; i < n; i++)
            {
                // Each member gets its own arrays, so entries never share storage with the message
                // arrays.
                float[] place = new float[3];
                Array.Copy(places, i * 3, place, 0, 3);
                float[] own = new float[length];
                Array.Copy(statuses, i * length, own, 0, length);
                decoded.Add(new HandoverEntry(carriers[i], sources[i], place, own, stamina[i * 2],
                    stamina[i * 2 + 1]));
            }
            return new HandoverPlan(id, movesPlaces, decoded);
        }
    }
}
