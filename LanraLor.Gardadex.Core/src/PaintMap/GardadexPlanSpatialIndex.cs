/*
 * Buckets integer ids by the grid cells their envelopes overlap, so a query returns candidate ids
 * whose envelopes may touch a search envelope without scanning every item. The constructor sizes
 * one uniform grid from the items' combined bounds, then feeds each item through Add. Add and
 * Query both turn envelopes into inclusive cell ranges through GetRange and Coordinate. Items
 * spanning too many cells go into a separate list that every query returns, and all id lists stay
 * sorted and duplicate-free.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.PaintMap;

internal readonly record struct GardadexSpatialItem(
    int Id,
    GardadexPlanEnvelope Envelope);

internal sealed class GardadexPlanSpatialIndex
{
    private readonly record struct GridCell(long X, long Y);
    private readonly record struct CellRange(
        long MinimumX,
        long MinimumY,
        long MaximumX,
        long MaximumY);

    /// <summary>
    /// Cap on the cells one item may occupy; above it the item goes to the oversized list instead
    /// of filling thousands of buckets.
    /// </summary>
    private const long MaximumCellsPerItem = 4096L;

    private readonly double _originX;
    private readonly double _originY;
    private readonly double _cellWidth;
    private readonly double _cellHeight;

    private readonly Dictionary<GridCell, List<int>> _idsByCell =
        new();
    private readonly List<int> _oversizedIds = new();

    public GardadexPlanSpatialIndex(
        IReadOnlyList<GardadexSpatialItem> items,
        double minimumCellSize)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        if (!GardadexPlanGeometry.IsFinitePositive(minimumCellSize))
            throw new ArgumentOutOfRangeException(
                nameof(minimumCellSize));

        // With no items the origin sits at zero with square cells of the minimum size, so later
        // Add and Query calls still have a grid.
        if (items.Count == 0)
        {
            _originX = 0;
            _originY = 0;
            _cellWidth = minimumCellSize;
            _cellHeight = minimumCellSize;
            return;
        }

        _originX = items.Min(item => item.Envelope.MinimumX);
        _originY = items.Min(item => item.Envelope.MinimumY);
        var maximumX = items.Max(item => item.Envelope.MaximumX);
        var maximumY = items.Max(item => item.Envelope.MaximumY);
        // Aims for about sqrt(n) cells per axis: 10 items give ceil(3.16) = 4, so a 100-wide
        // extent yields 25-wide cells unless the minimum size is larger.
        var targetResolution = Math.Max(
            1,
            (int)Math.Ceiling(Math.Sqrt(items.Count)));

        _cellWidth = Math.Max(
            minimumCellSize,
            (maximumX - _originX) / targetResolution);
        _cellHeight = Math.Max(
            minimumCellSize,
            (maximumY - _originY) / targetResolution);

        foreach (var item in items.OrderBy(item => item.Id))
            Add(item.Id, item.Envelope);
    }

    public void Add(int id, GardadexPlanEnvelope envelope)
    {
        var range = GetRange(envelope);
        var width = range.MaximumX - range.MinimumX + 1;
        var height = range.MaximumY - range.MinimumY + 1;

        // Width and height are tested first, so the product is only computed when both are at most
        // 4096 and stays far from overflow.
        if (width > MaximumCellsPerItem
            || height > MaximumCellsPerItem
            || width * height > MaximumCellsPerItem)
        {
            InsertSortedUnique(_oversizedIds, id);
            return;
        }

        for (var x = range.MinimumX; x <= range.MaximumX; x++)
        for (var y = range.MinimumY; y <= range.MaximumY; y++)
        {
            var key = new GridCell(x, y);

            if (!_idsByCell.TryGetValue(key, out var values))
            {
                values = new List<int>();
                _idsByCell.Add(key, values);
            }

            InsertSortedUnique(values, id);
        }
    }

    public IReadOnlyList<int> Query(GardadexPlanEnvelope envelope)
    {
        var range = GetRange(envelope);
        // Oversized ids are returned for every query, whatever its envelope.
        var results = new HashSet<int>(_oversizedIds);

        for (var x = range.MinimumX; x <= range.MaximumX; x++)
        for (var y = range.MinimumY; y <= range.MaximumY; y++)
            if (_idsByCell.TryGetValue(new GridCell(x, y), out var values))
                foreach (var value in values)
                    results.Add(value);

        return results.OrderBy(id => id).ToArray();
    }

    private CellRange GetRange(GardadexPlanEnvelope envelope)
    {
        return new CellRange(
            Coordinate(envelope.MinimumX, _originX, _cellWidth),
            Coordinate(envelope.MinimumY, _originY, _cellHeight),
            Coordinate(envelope.MaximumX, _originX, _cellWidth),
            Coordinate(envelope.MaximumY, _originY, _cellHeight));
    }

    private static long Coordinate(
        double value,
        double origin,
        double cellSize)
    {
        // Floor, not truncation, sends points left of or below the origin to negative cells: with
        // origin 0 and size 25, -3 maps to -1 and 25 maps to 1.
        return (long)Math.Floor((value - origin) / cellSize);
    }

    private static void InsertSortedUnique(List<int> values, int value)
    {
        // BinarySearch returns the complement of the insertion point when the value is absent, so
        // inserting at ~index keeps the list sorted, and a value already present is skipped.
        var index = values.BinarySearch(value);

        if (index < 0)
            values.Insert(~index, value);
    }
}
