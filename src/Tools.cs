using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// Neighbourhood and flood fill helpers for Map. A matching neighbour adds its side code to
    /// the neighbourhood's Cost: +z is 1, +x 2, -z 3, -x 6, and each diagonal the sum of its two
    /// sides. Cells off the grid count as empty and are never indexed.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// The four sides, then the four diagonals, as offsets carrying their side codes.
        /// </summary>
        private static readonly Cell[] offsets =
        {
            new Cell(0, 1, 1), new Cell(1, 0, 2), new Cell(0, -1, 3), new Cell(-1, 0, 6),
            new Cell(1, -1, 5), new Cell(-1, -1, 9), new Cell(-1, 1, 7), new Cell(1, 1, 3)
        };

        /// <summary>
        /// The four sides of the given type.
        /// </summary>
        public static Neighbourhood GetNeumannNeighbourhood(Map map, Cell[,] cells, Cell cell, CellType cellType)
        {
            return GetNeighbourhood(map, cells, cell, 4, nCell => nCell.Type == cellType);
        }

        /// <summary>
        /// The four sides that are walls in the snapshot and have their piece in walls.
        /// </summary>
        public static Neighbourhood GetWallNeighbourhood(Map map, Cell[,] cells, Cell cell, Dictionary<Cell, Wall> walls)
        {
            return GetNeighbourhood(map, cells, cell, 4, nCell => nCell.Type == CellType.Wall && walls.ContainsKey(nCell));
        }

        /// <summary>
        /// The eight cells around of the given type.
        /// </summary>
        public static Neighbourhood GetMooreNeighbourhood(Map map, Cell[,] cells, Cell cell, CellType cellType)
        {
            return GetNeighbourhood(map, cells, cell, 8, nCell => nCell.Type == cellType);
        }

        /// <summary>
        /// Adds the 4-connected region of targetType that holds cell to region, re-typing each of
        /// its cells to replacementType in cells so that the region is collected only once. Uses a
        /// stack rather than recursion, so large regions cannot overflow.
        /// </summary>
        public static void FloodFill(ref List<Cell> region, Map map, Cell[,] cells, Cell cell, CellType targetType, CellType replacementType)
        {
            var stack = new Stack<Cell>();
            stack.Push(cell);

            while (stack.Count > 0)
            {
                var next = stack.Pop();

                if (IsOnGrid(map, next.X, next.Z) && cells[next.X, next.Z].Type == targetType)
                {
                    cells[next.X, next.Z].SetType(replacementType);
                    region.Add(cells[next.X, next.Z]);

                    foreach (var offset in offsets.Take(4))
                    {
                        stack.Push(new Cell(next.X + offset.X, next.Z + offset.Z));
                    }
                }
            }
        }

        private static Neighbourhood GetNeighbourhood(Map map, Cell[,] cells, Cell cell, int count, Func<Cell, bool> matches)
        {
            var neighbourhood = new Neighbourhood();

            foreach (var offset in offsets.Take(count))
            {
                var x = cell.X + offset.X;
                var z = cell.Z + offset.Z;
                var nCell = IsOnGrid(map, x, z) ? cells[x, z] : new Cell(CellType.Empty, x, z);

                if (matches(nCell))
                {
                    neighbourhood.Count++;
                    neighbourhood.Cost += offset.Cost;
                }
            }

            return neighbourhood;
        }

        private static bool IsOnGrid(Map map, int x, int z)
        {
            return x >= 0 && x < map.Width && z >= 0 && z < map.Width;
        }
    }
}
