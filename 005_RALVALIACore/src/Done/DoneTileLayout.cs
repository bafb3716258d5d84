/*
 * Tiles arranged as a row, grid or column; Row is the default.
 */
namespace RALVALIA.Core.Done;

public enum DoneTileLayout
{
    Row,
    Grid,
    Column,
}
