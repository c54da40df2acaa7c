using System;

namespace BetterCoop.Core
{
    /// <summary>What a backpack-wheel signal says: the wheel opened, closed, a slice is hovered (or
    /// none is), or a slice was picked.</summary>
    internal enum WheelSignalKind : byte
    {
        Open,
        Close,
        Hover,
        Pick,
    }

    /// <summary>Which kind of slice: a backpack slot, the wear slice, the stash slice or the jetpack
    /// fuel slice.</summary>
    internal enum WheelSlice : byte
    {
        Slot,
        Wear,
        Stash,
        Fuel,
    }

    /// <summary>
    /// One message between a carrier and its rider about the carrier's backpack wheel, tied to the
    /// wheel's session id.
    /// </summary>
    internal readonly struct WheelSignal
    {
        private WheelSignal(WheelSignalKind kind, int session, bool equipped = false, bool riderPicks = false,
                            int viewId = 0, int slotCount = 0, byte backpackType = 0,
                            bool hasSlice = false, WheelSlice slice = WheelSlice.Slot, byte slotId = 0)
        {
            Kind = kind;
            Session = session;
            Equipped = equipped;
            RiderPicks = riderPicks;
            ViewId = viewId;
            SlotCount = slotCount;
            BackpackType = backpackType;
            HasSlice = hasSlice;
            Slice = slice;
            SlotId = slotId;
        }

        public WheelSignalKind Kind { get; }
        public int Session { get; }

        /// <summary>Open only: whether the view id names the wearing Character or the backpack Item.</summary>
        public bool Equipped { get; }
        public bool RiderPicks { get; }
        public int ViewId { get; }
        public int SlotCount { get; }
        public byte BackpackType { get; }

        /// <summary>False for a hover that ended, and for Open and Close.</summary>
        public bool HasSlice { get; }
        public WheelSlice Slice { get; }
        public byte SlotId { get; }

        public static WheelSignal Open(int session, bool equipped, bool riderPicks, int viewId, int slotCount, byte backpackType) =>
            new WheelSignal(WheelSignalKind.Open, session, equipped, riderPicks, viewId, slotCount, backpackType);

        public static WheelSignal Close(int session) => new WheelSignal(WheelSignalKind.Close, session);

        public static WheelSignal NoHover(int session) => new WheelSignal(WheelSignalKind.Hover, session);

        public static WheelSignal Hover(int session, WheelSlice slice, byte slotId) =>
            new WheelSignal(WheelSignalKind.Hover, session, hasSlice: true, slice: slice, slotId: slotId);

        public static WheelSignal Pick(int session, WheelSlice slice, byte slotId) =>
            new WheelSignal(WheelSignalKind.Pick, session, hasSlice: true, slice: slice, slotId: slotId);

        /// <summary>
        /// One number per hover, slice and slot, -1 for no hover; never int.MinValue, which stands
        /// for nothing sent yet.
        /// </summary>
        public static int HoverKey(WheelSlice? slice, byte slotId) => slice is WheelSlice s ? ((int)s << 8) | slotId : -1;

        /// <summary>The field order here must match TryDecode.</summary>
        public object[] Encode() => new object[]
        {
            (byte)Kind, Session, Equipped, RiderPicks, ViewId, SlotCount, BackpackType, HasSlice, (byte)Slice, SlotId,
        };

        /// <summary>
        /// Any other shape, type, kind or slice is refused, as is a negative slot count or a pick
        /// without a slice, since the value comes off the network.
        /// </summary>
        public static bool TryDecode(object data, out WheelSignal signal)
        {
            signal = default;
            if (!(data is object[] a) || a.Length != 10) return false;
            if (!(a[0] is byte kind) || !Enum.IsDefined(typeof(WheelSignalKind), kind) || !(a[1] is int session)
                || !(a[2] is bool equipped) || !(a[3] is bool riderPicks) || !(a[4] is int viewId)
                || !(a[5] is int slotCount) || slotCount < 0 || !(a[6] is byte backpackType) || !(a[7] is bool hasSlice)
                || !(a[8] is byte slice) || !Enum.IsDefined(typeof(WheelSlice), slice) || !(a[9] is byte slotId)
                || ((WheelSignalKind)kind == WheelSignalKind.Pick && !hasSlice))
            {
                return false;
            }
            signal = new WheelSignal((WheelSignalKind)kind, session, equipped, riderPicks, viewId, slotCount, backpackType,
                                     hasSlice, (WheelSlice)slice, slotId);
            return true;
        }
    }
}
