using BetterCoop.Core;

namespace BetterCoop.Ui.Paper;

/// <summary>What the card chapter ended with, in the words a camper hears.</summary>
internal sealed class BadgeCard
{
    /// <summary>
    /// All four values are kept exactly as given. Nothing here checks for null or empty text.
    /// </summary>
    public BadgeCard(MeritBadgeKind kind, string title, string winners, string amount)
    {
        Kind = kind;
        Title = title;
        Winners = winners;
        Amount = amount;
    }

    public MeritBadgeKind Kind { get; }
    public string Title { get; }
    public string Winners { get; }
    public string Amount { get; }
}
