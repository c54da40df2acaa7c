using System.Collections.Generic;

namespace BetterCoop.Ui.Paper;

/// <summary>A small ruled table. Header names the columns; entries fill the rows beneath.</summary>
internal sealed class TableEntry
{
    /// <summary>
    /// The cells list is kept by reference, so later changes to it show through in the row.
    /// </summary>
    public TableEntry(IReadOnlyList<string> cells, bool faint = false)
    {
        Cells = cells;
        Faint = faint;
    }

    public IReadOnlyList<string> Cells { get; }
    public bool Faint { get; }
}
