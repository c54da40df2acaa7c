using System.Collections.Generic;

namespace BetterCoop.Core;

// Picks, among the pieces of carriers whose bars are hidden, the outermost ones.
//
// A hidden carrier's piece is taken unless it is inside a piece of another
// carrier; of the pieces taken, any that is inside another taken piece is dropped.
static class BarHiding
{
    // Returns the pieces to render bars for. ``pieces`` is every piece with its carrier;
    // ``hidden`` says whether a carrier's bars are hidden; ``isInside`` is whether the first
    // piece is inside the second.
    public static HashSet<TPiece> Pick<TPiece, TCharacter>(
        IReadOnlyList<(TPiece Piece, TCharacter Character)> pieces,
        System.Func<TCharacter, bool> hidden,
        System.Func<TPiece, TPiece, bool> isInside)
    {
        var picked = new HashSet<TPiece>();

        foreach (var (piece, character) in pieces)
        {
            // A piece listed more than once is considered only once.
            if (!hidden(character) || picked.Contains(piece)) continue;

            bool contained = false;
            foreach (var (other, otherCharacter) in pieces)
            {
                // Pieces of the same carrier never keep each other out. A piece of any other
                // carrier does, hidden or not.
                if (Equals(otherCharacter, character)) continue;

                if (isInside(piece, other))
                {
                    contained = true;
                    break;
                }
            }

            if (!contained) picked.Add(piece);
        }

        // A taken piece inside another taken piece falls out here.
        picked.RemoveWhere(piece => Contains(picked, piece, isInside));

        return picked;
    }

    static bool Contains<TPiece>(HashSet<TPiece> picked, TPiece piece,
        System.Func<TPiece, TPiece, bool> isInside)
    {
        foreach (var other in picked)
        {
            if (isInside(piece, other)) return true;
        }
        return false;
    }
}
