/*
 * Gives a table cell button an automation peer that reports its grid position, span and header
 * role to UI Automation clients. The peer answers the GridItem and TableItem patterns from the
 * button's init-only properties. It finds header cells by scanning the owning canvas's child
 * buttons for column or row headers whose range overlaps this cell's.
 */
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Slides.Editor;

internal sealed class SlidesTableCellButton : Button
{
    /// <summary>
    /// Required because the peer needs it to name its containing grid and to search its children
    /// for headers.
    /// </summary>
    internal required SlidesTableGridCanvas TableGrid { get; init; }

    internal int Row { get; init; }

    internal int Column { get; init; }

    /// <summary>
    /// The default of 1 makes an unspanned cell cover exactly its own row, both in the overlap
    /// tests below and in RegisterCell.
    /// </summary>
    internal int RowSpan { get; init; } = 1;

    internal int ColumnSpan { get; init; } = 1;

    /// <summary>
    /// Only chooses between the HeaderItem and DataItem control types. The header lookups read
    /// IsColumnHeader and IsRowHeader instead, so these flags are set independently.
    /// </summary>
    internal bool IsHeader { get; init; }

    internal bool IsColumnHeader { get; init; }

    internal bool IsRowHeader { get; init; }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TableCellPeer(this);

    private sealed class TableCellPeer(SlidesTableCellButton owner)
        : ButtonAutomationPeer(owner), IGridItemProvider, ITableItemProvider
    {
        public int Row => owner.Row;

        public int Column => owner.Column;

        public int RowSpan => owner.RowSpan;

        public int ColumnSpan => owner.ColumnSpan;

        public IRawElementProviderSimple ContainingGrid =>
            ProviderFromPeer(
                FrameworkElementAutomationPeer.CreatePeerForElement(
                    owner.TableGrid));

        protected override string GetClassNameCore() =>
            "SlideTableCell";

        protected override AutomationControlType
            GetAutomationControlTypeCore() =>
            owner.IsHeader
                ? AutomationControlType.HeaderItem
                : AutomationControlType.DataItem;

        /// <summary>
        /// Returns the peer itself for GridItem and TableItem so clients can reach the members
        /// below. Any other pattern falls back to the button peer.
        /// </summary>
        protected override object? GetPatternCore(
            PatternInterface patternInterface)
        {
            if (patternInterface is
                PatternInterface.GridItem or
                PatternInterface.TableItem)
            {
                return this;
            }

            return base.GetPatternCore(patternInterface);
        }

        /// <summary>
        /// Keeps column headers whose column range overlaps this cell's half-open range. For a cell
        /// at column 2 with ColumnSpan 2, a header at column 3 passes because 3 &lt; 4 and 4 &gt;
        /// 2. A header at column 1 fails because 2 &gt; 2 is false.
        /// </summary>
        public IRawElementProviderSimple[] GetColumnHeaderItems() =>
            owner.TableGrid.Children
                .OfType<SlidesTableCellButton>()
                .Where(cell =>
                    cell.IsColumnHeader &&
                    cell.Column < owner.Column + owner.ColumnSpan &&
                    cell.Column + cell.ColumnSpan > owner.Column)
                .Select(cell => ProviderFromPeer(
                    FrameworkElementAutomationPeer.CreatePeerForElement(
                        cell)))
                .ToArray();

        /// <summary>
        /// Applies the same overlap test as the column case, here on rows.
        /// </summary>
        public IRawElementProviderSimple[] GetRowHeaderItems() =>
            owner.TableGrid.Children
                .OfType<SlidesTableCellButton>()
                .Where(cell =>
                    cell.IsRowHeader &&
                    cell.Row < owner.Row + owner.RowSpan &&
                    cell.Row + cell.RowSpan > owner.Row)
                .Select(cell => ProviderFromPeer(
                    FrameworkElementAutomationPeer.CreatePeerForElement(
                        cell)))
                .ToArray();
    }
}
