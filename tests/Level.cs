using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Scripts.Terrain;
using Example;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one navmesh and one random source for the process, as the engine does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Levels and views of them for the tests.
    /// </summary>
    public static class Level
    {
        /// <summary>
        /// The example's scene after the start component's Start: the first level.
        /// </summary>
        public static MapGenerator Start()
        {
            var generator = Scene.Build();
            generator.Start();

            return generator;
        }

        /// <summary>
        /// Sets the map's cells from rows drawn top (highest z) down: '.' floor, anything else empty.
        /// </summary>
        public static Map Grid(Map map, params string[] rows)
        {
            for (var x = 0; x < rows.Length; x++)
            {
                for (var z = 0; z < rows.Length; z++)
                {
                    map.SetCell(new Cell(rows[rows.Length - 1 - z][x] == '.' ? CellType.Floor : CellType.Empty, x, z));
                }
            }

            return map;
        }

        /// <summary>
        /// A cave as the start component grows it, on a map of its own.
        /// </summary>
        public static Map Cave(int width)
        {
            var map = new Map(width);
            map.FillCellsWithPerlinNoise(map.GetNextSeed(Vector3.zero), 50);

            for (var i = 0; i < 5; i++)
            {
                map.SmoothCells(4, 4);
            }

            map.SpawnFloorTilesInCentreOfMap(9);
            map.RemoveUnconnectedFloorsAndReturnBiggestFloorCount();
            map.ReplaceEmptysWithFloors(20);

            return map;
        }

        public static Dictionary<Cell, Wall> Walls(Map map)
        {
            return (Dictionary<Cell, Wall>)typeof(Map).GetField("walls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
        }

        public static List<GameObject> Children(GameObject parent)
        {
            return parent.transform.Cast<Transform>().Select(child => child.gameObject).ToList();
        }

        public static List<Cell> CellsOf(Map map, GameObject parent)
        {
            return Children(parent).Select(child => map.GetCellFromWorldPosition(child.transform.position)).ToList();
        }

        public static List<Cell> CellsOfType(Map map, CellType type)
        {
            return map.Cells.Cast<Cell>().Where(cell => cell.Type == type).ToList();
        }

        public static int DistanceSquared(Cell a, Cell b)
        {
            return ((a.X - b.X) * (a.X - b.X)) + ((a.Z - b.Z) * (a.Z - b.Z));
        }

        /// <summary>
        /// Asserts that each of cells lies more than the root of moreThanSquared from each of
        /// others; when others is cells itself, from each other one.
        /// </summary>
        public static void AssertApart(List<Cell> cells, List<Cell> others, int moreThanSquared)
        {
            for (var i = 0; i < cells.Count; i++)
            {
                for (var j = 0; j < others.Count; j++)
                {
                    Assert.True(
                        (cells == others && i == j) || DistanceSquared(cells[i], others[j]) > moreThanSquared,
                        $"({cells[i].X}, {cells[i].Z}) and ({others[j].X}, {others[j].Z}) lie within {moreThanSquared} squared");
                }
            }
        }

        /// <summary>
        /// Sizes of the 4-connected regions of a type, found on a copy of the cells.
        /// </summary>
        public static List<int> Regions(Map map, CellType type)
        {
            var copy = new Cell[map.Width, map.Width];

            foreach (var cell in map.Cells)
            {
                copy[cell.X, cell.Z] = (Cell)cell.Clone();
            }

            var sizes = new List<int>();

            foreach (var cell in copy)
            {
                var region = new List<Cell>();
                Tools.FloodFill(ref region, map, copy, cell, type, CellType.Fill);

                if (region.Count > 0)
                {
                    sizes.Add(region.Count);
                }
            }

            return sizes;
        }

        public static int Triangles(GameObject meshObject)
        {
            return meshObject.GetComponentsInChildren<MeshFilter>().Sum(meshFilter => meshFilter.mesh.triangles.Length / 3);
        }
    }
}
