/*
 * Keeps a map from each table address to the cell button covering it, and exposes that map to UI
 * Automation as a grid and a table. ResetCells sets the dimensions and must run before
 * RegisterCell. RegisterCell checks a button's top-left address against those dimensions, then
 * records the button under every address its span covers. The canvas's peer answers item lookups
 * and header lists from this map, so a spanning cell is found from any address it covers.
 */
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

public sealed class SlidesTableGridCanvas : Canvas
{
    /// <summary>
    /// Several keys can point to one button when that button spans, so Values repeats such buttons.
    /// </summary>
    private readonly Dictionary<SlidesTableAddress, SlidesTableCellButton>
        _cells = new();

    internal int RowCount { get; private set; }

    internal int ColumnCount { get; private set; }

    /// <summary>
    /// With the default zeros, every later RegisterCell call is declined until this runs again with
    /// real sizes.
    /// </summary>
    internal void ResetCells(int rows = 0, int columns = 0)
    {
        _cells.Clear();
        RowCount = rows;
        ColumnCount = columns;
    }

    /// <summary>
    /// A button whose address lies outside the rows and columns set by ResetCells is declined.
    /// </summary>
    internal bool RegisterCell(SlidesTableCellButton button)
    {
        if (button.Row < 0 || button.Column < 0 || button.Row >= RowCount || button.Column >= ColumnCount)
        {
            return false;
        }
        // A button at row 1, column 0 with RowSpan 2 is stored under (1,0) and (2,0). A button
        // registered later at an overlapping address replaces it there.
        for (int row = button.Row; row < button.Row + button.RowSpan; row++)
        for (int column = button.Column;
             column < button.Column + button.ColumnSpan;
             column++)
        {
            _cells[new SlidesTableAddress(row, column)] = button;
        }
        return true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TableGridPeer(this);

    private sealed class TableGridPeer(SlidesTableGridCanvas owner)
        : FrameworkElementAutomationPeer(owner),
            IGridProvider,
            ITableProvider
    {
        public int RowCount => owner.RowCount;

        public int ColumnCount => owner.ColumnCount;

        public RowOrColumnMajor RowOrColumnMajor =>
            RowOrColumnMajor.RowMajor;

        protected override string GetClassNameCore() => "SlideTable";

        protected override string GetNameCore() => "Slide table";

        protected override AutomationControlType
            GetAutomationControlTypeCore() => AutomationControlType.Table;

        protected override object? GetPatternCore(
            PatternInterface patternInterface)
        {
            if (patternInterface is
                PatternInterface.Grid or
                PatternInterface.Table)
            {
                return this;
            }

            return base.GetPatternCore(patternInterface);
        }

        /// <summary>
        /// Looks up the exact address, so any address inside a spanned cell returns that cell's
        /// provider. An address with no registered button throws ArgumentOutOfRangeException.
        /// </summary>
        public IRawElementProviderSimple GetItem(int row, int column)
        {
            if (!owner._cells.TryGetValue(
                    new SlidesTableAddress(row, column),
                    out SlidesTableCellButton? cell))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(row),
                    "The cell is outside this table.");
            }

            return ProviderFromPeer(
                FrameworkElementAutomationPeer.CreatePeerForElement(cell));
        }

        /// <summary>
        /// Distinct collapses the repeated entries of a spanning header cell so that it is listed
        /// once.
        /// </summary>
        public IRawElementProviderSimple[] GetColumnHeaders() =>
            owner._cells.Values
                .Distinct()
                .Where(cell => cell.IsColumnHeader)
                .Select(cell => ProviderFromPeer(
                    FrameworkElementAutomationPeer.CreatePeerForElement(
                        cell)))
                .ToArray();

        /// <summary>
        /// Works like GetColumnHeaders, but filters on IsRowHeader.
        /// </summary>
        public IRawElementProviderSimple[] GetRowHeaders() =>
            owner._cells.Values
                .Distinct()
                .Where(cell => cell.IsRowHeader)
                .Select(cell => ProviderFromPeer(
                    FrameworkElementAutomationPeer.CreatePeerForElement(
                        cell)))
                .ToArray();
    }
}
