using System;
using System.Text;
using UnityEngine;

namespace BetterCoop.Core
{
    /// <summary>
    /// A numeral counter and the revolutions it makes between two figures.
    /// </summary>
    internal static class NumberingMachine
    {
        /// <summary>How long each wheel takes to come round, and the start between one wheel and the next.</summary>
        public const float StepSeconds = 0.04f;
        public const float GapSeconds = 0.07f;

        /// <summary>The text at <paramref name="elapsed"/>: each numeral on its own wheel, turning round
        /// from where the revolutions stand to where it settles. Two different layouts show the target.</summary>
        public static string Shown(string from, string to, float elapsed, bool fullTurn = false)
        {
            // When the layouts differ there is no turn, and the target shows at once; Seconds
            // returns 0 for the same case.
            if (!SameLayout(from, to)) return to;
            float lead = Lead(from, to, fullTurn);
            StringBuilder shown = new StringBuilder(to.Length);
            int figure = 0;
            foreach (char letter in to)
            {
                // shown.Length equals the index into to, since every pass appends one character;
                // SameLayout makes from as long as to.
                int revolutions = IsFigure(letter) ? Turns(from[shown.Length], letter, fullTurn) : 0;
                if (revolutions == 0)
                {
                    shown.Append(letter);
                    continue;
                }
                // Only turning numerals are counted, so a still numeral adds no gap. The first
                // turner rests at Lead, each next one GapSeconds later.
                float restsAt = lead + figure++ * GapSeconds;
                // Capped at revolutions, so before a wheel starts it shows its from numeral; with
                // fullTurn a same numeral turns 10 and looks unchanged.
                int left = Math.Min(revolutions, Remaining(restsAt, elapsed));
                // Target minus turns still to come, wrapped to 0–9. From '7' to '2' is 5 turns;
                // with 3 left it shows '9'.
                shown.Append((char)('0' + ((letter - '0' - left) % 10 + 10) % 10));
            }
            return shown.ToString();
        }

        /// <summary>How long the change takes — the last wheel's arrival; zero when it is not a turn at all.</summary>
        public static float Seconds(string from, string to, bool fullTurn = false)
        {
            if (!SameLayout(from, to)) return 0f;
            int turning = 0;
            for (int position = 0; position < to.Length; position++)
            {
                if (IsFigure(to[position]) && Turns(from[position], to[position], fullTurn) > 0) turning++;
            }
            // "12" to "35" turns 2 and 3: Lead 3 * 0.04 = 0.12 s, plus one gap, is 0.19 s.
            return turning == 0 ? 0f : Lead(from, to, fullTurn) + (turning - 1) * GapSeconds;
        }

        /// <summary>Every numeral turned to nought, each keeping its own position. Letters stand, so a layout
        /// never changes with it.</summary>
        public static string Noughts(string text)
        {
            StringBuilder noughts = new StringBuilder(text.Length);
            foreach (char letter in text) noughts.Append(IsFigure(letter) ? '0' : letter);
            return noughts.ToString();
        }

        private static bool IsFigure(char letter) => letter >= '0' && letter <= '9';

        public static bool SameLayout(string from, string to)
        {
            if (from.Length != to.Length) return false;
            for (int i = 0; i < to.Length; i++)
            {
                // Numerals must face numerals, and every other character must match exactly.
                if (IsFigure(to[i]) != IsFigure(from[i])
                    || (!IsFigure(to[i]) && to[i] != from[i])) return false;
            }
            return true;
        }

        /// <summary>Forwards only; a target a step behind is a turn of 9, and an equal one a full turn when asked.</summary>
        private static int Turns(char from, char to, bool fullTurn)
        {
            int turns = ((to - from) % 10 + 10) % 10;
            // With fullTurn an unchanged numeral spins a whole round of 10 instead of standing.
            return turns == 0 && fullTurn ? 10 : turns;
        }

        private static float Lead(string from, string to, bool fullTurn)
        {
            int lead = 0;
            for (int position = 0; position < to.Length; position++)
            {
                if (IsFigure(to[position])) lead = Math.Max(lead, Turns(from[position], to[position], fullTurn));
            }
            return lead * StepSeconds;
        }

        /// <summary>The revolutions still to come at <paramref name="elapsed"/>, rounded up; none once the
        /// wheel's rest time has passed.</summary>
        private static int Remaining(float restsAt, float elapsed)
        {
            float left = restsAt - elapsed;
            // The small epsilon stops an exact multiple such as 0.08 / 0.04, which float error can
            // leave just above 2, from rounding up to 3.
            return left <= 0f ? 0 : (int)Math.Ceiling(left / StepSeconds - 0.0001f);
        }
    }
}
