using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features;

/// <summary>
/// Players in the room without the mod, listed beneath the pairs with the mod version they run
/// (shown only when there are any).
/// </summary>
internal static class UnmoddedRows
{
    public static void Add(PaperList list, ICoopRoom room)
    {
        // Nothing is listed outside a room or when every player has the mod.
        if (!room.InRoom || room.Unmodded.Count == 0)
        {
            return;
        }

        list.Subheading(() => Strings.MenuUnmodded);
        list.Note(() => Strings.AboutUnmodded);
        foreach (var actor in room.Unmodded)
        {
            // Each pass of foreach has its own actor variable, so every row reads its own player.
            list.Field(() => room.NameOf(actor), () => Strings.UnmoddedVersion(room.ModVersionOf(actor)));
        }
    }
}
