/*
 * Checks the plain rules behind the wire and timing code without a running game or host. Each test
 * builds a valid value, feeds it edge cases one at a time and asserts that decoders refuse
 * malformed arrays, that text and number limits hold, that a rate gate throttles, and that a reset
 * scroll stays put.
 */
using System;
using BetterCoop.Core;

namespace BetterCoop.Tests;

public class CoreRulesTests
{
    [Fact]
    public void DecodersRefuseBadOrNonFiniteValues()
    {
        // Decoding an encoded open signal gives back its kind, session 4 and slot count 6.
        var open = WheelSignal.Open(4, true, false, 1001, 6, 2).Encode();
        Assert.True(WheelSignal.TryDecode(open, out var decoded));
        Assert.Equal((WheelSignalKind.Open, 4, 6), (decoded.Kind, decoded.Session, decoded.SlotCount));

        // Changes one entry in a copy, so each refusal below tests one fault against an otherwise
        // valid array.
        object[] With(object[] data, int at, object value) { var copy = (object[])data.Clone(); copy[at] = value; return copy; }
        var pick = WheelSignal.Pick(4, WheelSlice.Stash, 0).Encode();
        Assert.False(WheelSignal.TryDecode(With(open, 0, (byte)9), out _));                 // no such kind
        Assert.False(WheelSignal.TryDecode(With(pick, 8, (byte)9), out _));                 // no such slice
        Assert.False(WheelSignal.TryDecode(With(pick, 7, false), out _));                   // a pick of nothing
        Assert.False(WheelSignal.TryDecode(With(open, 5, -1), out _));                      // negative slot count
        // The entry holds an int; the same value as a long is refused, so types must match
        // exactly.
        Assert.False(WheelSignal.TryDecode(With(open, 1, 4L), out _));                      // wrong type
        // Its first nine entries alone are refused, so a valid open signal is longer than nine.
        Assert.False(WheelSignal.TryDecode(open[..9], out _));

        // Five values, including the ends -1 and 1, are accepted when v is in range; 1.5, NaN,
        // infinity and arrays of four are refused.
        float[] Five(float v) => new[] { v, -1f, 0f, 1f, 0.5f };
        Assert.NotNull(SlotUses.Decode(new object[] { Five(0.25f), new float[5] }));
        Assert.Null(SlotUses.Decode(new object[] { Five(float.NaN), new float[5] }));
        Assert.Null(SlotUses.Decode(new object[] { Five(1.5f), new float[5] }));
        Assert.Null(SlotUses.Decode(new object[] { Five(0.25f), Five(float.PositiveInfinity) }));
        Assert.Null(SlotUses.Decode(new object[] { new float[4], new float[4] }));
    }

    [Fact]
    public void WireLimitsHoldIdsNamesAndNumbers()
    {
        Assert.True(WireLimits.IsId("THE KILN"));
        Assert.False(WireLimits.IsId(" "));
        Assert.False(WireLimits.IsId("a\nb"));
        Assert.False(WireLimits.IsId(new string('x', WireLimits.MaxIdLength + 1)));
        Assert.False(WireLimits.IsText(null));

        // Control characters and surrounding whitespace are stripped from a name.
        Assert.Equal("Ann", WireLimits.Name("\u0007 Ann\n ", ""));
        Assert.Equal("", WireLimits.Name("\u0007 \r", ""));
        Assert.Equal(WireLimits.MaxNameLength, WireLimits.Name(new string('n', 100), "").Length);

        Assert.False(WireLimits.IsFinite(float.NaN));
        Assert.False(WireLimits.AllFinite(new[] { 1f, float.NegativeInfinity }));
        Assert.False(WireLimits.AllFinite(null));
    }

    [Fact]
    public void RateGateHoldsBackABurst()
    {
        // A burst of three refilled at two a second: three takes at time 10 pass and the fourth
        // fails.
        var gate = new RateGate(3, 2);
        Assert.Equal(new[] { true, true, true, false }, new[] { gate.Take(10), gate.Take(10), gate.Take(10), gate.Take(10) });
        // Half a second at two a second gives back one.
        Assert.True(gate.Take(10.5));
        Assert.False(gate.Take(10.5));
        // A clock gone back is let through.
        Assert.True(gate.Take(1));
    }

    [Fact]
    public void AResetScrollStaysWhereItWasPut()
    {
        var scroll = new ScrollMotion { Max = 500 };
        // Travel sets the scroll moving; Reset must stop that motion too, or the second Step would
        // move it off 0.
        scroll.Travel(400, 1);
        scroll.Step(0.1f);
        scroll.Reset();
        scroll.Step(0.1f);
        Assert.Equal(0f, scroll.Position);
    }
}
