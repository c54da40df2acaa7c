// Stand-in for Photon's transport types (ExitGames.Client.Photon): the property table, a received
// event and the send options. Nothing is serialised; values travel in memory.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's property table: a dictionary whose indexer reads null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        /// <summary>A shallow copy, as the server hands each receiver its own table.</summary>
        internal Hashtable Copy()
        {
            var copy = new Hashtable();
            foreach (KeyValuePair<object, object> entry in this) copy.Add(entry.Key, entry.Value);
            return copy;
        }
    }

    /// <summary>One event as a client receives it: a code and its parameters by byte key.</summary>
    public class EventData
    {
        /// <summary>The parameter holding the sender's actor number.</summary>
        public const byte SenderKey = 254;
        /// <summary>The parameter holding what was raised.</summary>
        public const byte CustomDataKey = 245;

        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public object this[byte key]
        {
            get => Parameters.TryGetValue(key, out object value) ? value : null;
            set => Parameters[key] = value;
        }

        /// <summary>The sending actor's number; -1 when the event names none.</summary>
        public int Sender
        {
            get => this[SenderKey] is int actor ? actor : -1;
            set => this[SenderKey] = value;
        }

        public object CustomData
        {
            get => this[CustomDataKey];
            set => this[CustomDataKey] = value;
        }
    }

    /// <summary>How an event is sent; the stand-in only records it.</summary>
    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}
