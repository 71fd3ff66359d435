/*
 * Buckets integer item ids into a uniform grid over a fixed extent, so callers can find the items
 * whose envelopes may overlap a search envelope. The constructor fixes the origin, cell sizes and
 * cell counts once. Add and Query both turn an envelope into an inclusive block of cells through
 * Range and Cell. Add stores the id in every cell of that block, and Query unions the ids found in
 * the same block.
 */
using System;
using System.Collections.Generic;
using LanraLor.Gardadex.Core.Topology;

namespace LanraLor.Gardadex.Core.Topology
{
    /// <summary>
    /// Uniform spatial grid that indexes items by the cells their envelopes cover.
    /// </summary>
    internal sealed class GardadexSpatialGrid
    {
        /// <summary>
        /// Caps each axis, so the grid never exceeds 128 x 128 cells however many items are
        /// expected.
        /// </summary>
        private const int MaximumCellsPerAxis = 128;
        /// <summary>
        /// Lists are created only on the first Add into a cell, so empty cells cost nothing.
        /// </summary>
        private readonly Dictionary<long, List<int>> _itemsByCell = new();
        private readonly double _minimumX;
        private readonly double _minimumY;
        private readonly double _cellWidth;
        private readonly double _cellHeight;
        private readonly int _cellsX;
        private readonly int _cellsY;

        public GardadexSpatialGrid(GardadexEnvelope extent, int expectedItemCount)
        {
            if (expectedItemCount < 1) throw new ArgumentOutOfRangeException(nameof(expectedItemCount));
            if (!IsFinite(extent.MinX) || !IsFinite(extent.MinY) ||
                !IsFinite(extent.MaxX) || !IsFinite(extent.MaxY) ||
                extent.MaxX < extent.MinX || extent.MaxY < extent.MinY)
            {
                throw new ArgumentOutOfRangeException(nameof(extent));
            }

            _minimumX = extent.MinX;
            _minimumY = extent.MinY;
            // Each axis gets ceil(sqrt(expectedItemCount)) cells, clamped to 1..128: 10 items give
            // 4 x 4 cells, and 20,000 give 142, which is clamped to 128.
            int cellsPerAxis = Math.Max(
                1,
                Math.Min(MaximumCellsPerAxis, (int)Math.Ceiling(Math.Sqrt(expectedItemCount))));
            // An axis with zero extent gets one cell and a nominal size of 1.0, which avoids
            // dividing by zero; Cell returns 0 for it without using the size.
            _cellsX = extent.MaxX > extent.MinX ? cellsPerAxis : 1;
            _cellsY = extent.MaxY > extent.MinY ? cellsPerAxis : 1;
            _cellWidth = _cellsX == 1 ? 1.0 : (extent.MaxX - extent.MinX) / _cellsX;
            _cellHeight = _cellsY == 1 ? 1.0 : (extent.MaxY - extent.MinY) / _cellsY;
        }

        public void Add(int itemId, GardadexEnvelope envelope)
        {
            CellRange range = Range(envelope);
            for (int x = range.MinimumX; x <= range.MaximumX; x++)
            {
                for (int y = range.MinimumY; y <= range.MaximumY; y++)
                {
                    long key = Key(x, y);
                    if (!_itemsByCell.TryGetValue(key, out List<int> items))
                    {
                        items = new List<int>();
                        _itemsByCell.Add(key, items);
                    }
                    items.Add(itemId);
                }
            }
        }

        /// <summary>
        /// Envelopes themselves are never compared, so the result holds candidates that share a
        /// cell and may not intersect; the HashSet drops ids stored in several covered cells.
        /// </summary>
        public IReadOnlyCollection<int> Query(GardadexEnvelope envelope)
        {
            CellRange range = Range(envelope);
            HashSet<int> result = new();
            for (int x = range.MinimumX; x <= range.MaximumX; x++)
            {
                for (int y = range.MinimumY; y <= range.MaximumY; y++)
                {
                    if (_itemsByCell.TryGetValue(Key(x, y), out List<int> items))
                        foreach (int i in items) result.Add(i);
                }
            }
            return result;
        }

        private CellRange Range(GardadexEnvelope envelope) => new(
            CellX(envelope.MinX),
            CellY(envelope.MinY),
            CellX(envelope.MaxX),
            CellY(envelope.MaxY));

        private int CellX(double coordinate)
            => Cell(coordinate, _minimumX, _cellWidth, _cellsX);

        private int CellY(double coordinate)
            => Cell(coordinate, _minimumY, _cellHeight, _cellsY);

        /// <summary>
        /// Coordinates outside the extent go to the border cells rather than failing: with minimum
        /// 0, size 25 and count 4, 60 gives floor(2.4) = 2, 100 gives 4 and is clamped to 3, and -5
        /// gives 0.
        /// </summary>
        private static int Cell(double coordinate, double minimum, double size, int count)
        {
            if (count == 1) return 0;
            double raw = Math.Floor((coordinate - minimum) / size);
            if (raw <= 0) return 0;
            if (raw >= count - 1) return count - 1;
            return (int)raw;
        }

        /// <summary>
        /// Both indices are non-negative after clamping, so x in the high 32 bits and y in the low
        /// 32 bits give each cell a distinct key.
        /// </summary>
        private static long Key(int x, int y)
            => ((long)x << 32) | (uint)y;

        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);

        private readonly record struct CellRange(
            int MinimumX,
            int MinimumY,
            int MaximumX,
            int MaximumY);
    }
}
