/*
 * Calls Map's public methods on small hand-drawn grids and on caves of its own, and checks the
 * result of each generation step: cave growth, smoothing, region removal and pocket filling, wall
 * pieces and their rotations, portals and the seed chain, tombs, meshes, the minimap, floor
 * decoration, teardown and cell-to-world conversion. Grids come from Level.Grid, so the top row of
 * each drawing is the highest z. Mesh tests compare the process-wide navmesh against a count taken
 * before and after the call.
 */
using System.Linq;
using Assets.Scripts.Terrain;
using Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Map's public calls on maps of their own, and the rules they rest on.
    /// </summary>
    public class MapTests
    {
        [Fact]
        public void CaveIsOneFloorInsideAnEmptyBorderWithItsCentreAndNoSmallPockets()
        {
            var map = new Map(60);
            map.FillCellsWithPerlinNoise(map.GetNextSeed(Vector3.zero), 50);
            map.SmoothCells(4, 4);
            map.SpawnFloorTilesInCentreOfMap(9);
            var biggest = map.RemoveUnconnectedFloorsAndReturnBiggestFloorCount();

            // Before pockets are filled, the returned count must equal all the floor that is left,
            // so only the biggest region survives.
            Assert.Equal(biggest, Level.CellsOfType(map, CellType.Floor).Count);

            map.ReplaceEmptysWithFloors(20);

            // After pockets under 20 are filled, one floor region remains and every empty region
            // has at least 20 cells. The border of the 60-wide map, at indices 0 and 59, holds no
            // floor. Every cell within squared distance 81 (radius 9) of (30, 30) is floor.
            Assert.Single(Level.Regions(map, CellType.Floor));
            Assert.All(Level.Regions(map, CellType.Empty), size => Assert.True(size >= 20));
            Assert.DoesNotContain(Level.CellsOfType(map, CellType.Floor), cell => cell.X == 0 || cell.Z == 0 || cell.X == 59 || cell.Z == 59);
            Assert.All(map.Cells.Cast<Cell>().Where(cell => Level.DistanceSquared(cell, new Cell(30, 30)) <= 81), cell => Assert.Equal(CellType.Floor, cell.Type));
        }

        [Fact]
        public void SmoothingTurnsCellsPastItsThresholdsCountingOffGridAsEmpty()
        {
            // A floor field with one empty cell at (2, 2).
            var rows = new[] { ".....", ".....", "..#..", ".....", "....." };
            var strict = Level.Grid(new Map(5), rows);
            var loose = Level.Grid(new Map(5), rows);

            strict.SmoothCells(1, 4);
            loose.SmoothCells(0, 5);

            // The corner (0, 0) has five off-grid neighbours and the edge cell (2, 0) has three,
            // and these count as empty. With thresholds 1 and 4, the corner turns empty, the edge
            // cell stays floor, and the centre, which has no empty neighbours, turns floor. With 0
            // and 5, neither the centre nor the corner changes.
            Assert.Equal(CellType.Floor, strict.Cells[2, 2].Type);
            Assert.Equal(CellType.Empty, strict.Cells[0, 0].Type);
            Assert.Equal(CellType.Floor, strict.Cells[2, 0].Type);
            Assert.Equal(CellType.Empty, loose.Cells[2, 2].Type);
            Assert.Equal(CellType.Floor, loose.Cells[0, 0].Type);
        }

        [Fact]
        public void FloodFillKeepsTheBiggestFloorAndFillsSmallPockets()
        {
            // The left region, x 1 to 3 and z 1 to 5, holds 14 floor cells around an empty (2, 4).
            // The column x = 5 holds pockets of three cells (z 3 to 5) and one cell (z 1).
            var map = Level.Grid(new Map(7), "#######", "#...#.#", "#.#.#.#", "#...#.#", "#...###", "#...#.#", "#######");

            Assert.Equal(14, map.RemoveUnconnectedFloorsAndReturnBiggestFloorCount());
            // Both right-hand pockets are smaller than 14, so they become empty.
            Assert.Equal(CellType.Empty, map.Cells[5, 4].Type);
            Assert.Equal(CellType.Empty, map.Cells[5, 1].Type);

            map.ReplaceEmptysWithFloors(2);

            // (2, 4) is a one-cell empty pocket, below 2, so it is filled. (5, 4) is now joined
            // through (5, 5) to the empty border, so it stays empty.
            Assert.Equal(CellType.Floor, map.Cells[2, 4].Type);
            Assert.Equal(CellType.Empty, map.Cells[5, 4].Type);
        }

        [Fact]
        public void WallPassesGiveEachPieceItsRotation()
        {
            // Each listed coordinate shows one wall type at one rotation. For example, (1, 0) lies
            // on the bottom border with floor at (1, 1) above it, giving Straight 0.
            var room = Level.Grid(new Map(7), "#######", "#.....#", "#.##..#", "#.#...#", "#...#.#", "#...#.#", "#######");
            var corner = Level.Grid(new Map(5), "#####", "#...#", "#.###", "#.###", "#####");

            room.AddSurroundingWalls();
            corner.AddSurroundingWalls();

            Assert.Equal(
                new[]
                {
                    "Straight 0", "Straight 90", "Straight 180", "Straight 270",
                    "InsideCorner 0", "InsideCorner 90", "InsideCorner 180", "InsideCorner 270",
                    "StraightDbl 90", "Enclosed 0", "Enclosed 90", "Enclosed 180", "CornerDbl 0", "CrossJunction 0",
                    "Corner 0", "CrossJunction 0"
                },
                new[]
                {
                    Piece(room, 1, 0), Piece(room, 0, 3), Piece(room, 3, 6), Piece(room, 6, 3),
                    Piece(room, 6, 0), Piece(room, 0, 0), Piece(room, 0, 6), Piece(room, 6, 6),
                    Piece(room, 4, 1), Piece(room, 4, 2), Piece(room, 3, 4), Piece(room, 2, 3), Piece(room, 2, 4), Piece(room, 4, 0),
                    Piece(corner, 2, 2), Piece(corner, 3, 2)
                });
        }

        [Fact]
        public void ExitKeepsThreeCellsFromTheEntranceAndARevisitedSeedKeepsItsPortals()
        {
            // Floor lies at (2, 4), (3, 4), (3, 3) and (4, 3). The world positions are those of
            // the wall cells (3, 2) and (2, 5), where the portals are expected.
            var rows = new[] { "######", "##..##", "###..#", "######", "######", "######" };
            var map = Level.Grid(new Map(6), rows);
            var entrance = map.GetWorldPostionFromCell(new Cell(3, 2));
            var exit = map.GetWorldPostionFromCell(new Cell(2, 5));
            var first = map.GetNextSeed(Vector3.zero);
            map.AddSurroundingWalls();
            map.AddPortals(first, 0);

            // (2, 5) and (3, 2) are 1 + 9 = 10 apart squared, just past three cells.
            Assert.Equal(new[] { new Cell(2, 5), new Cell(3, 2) }, Level.CellsOfType(map, CellType.Portal));

            var second = map.GetNextSeed(exit);
            // Each rebuild first resets the cells with Grid and clears the walls, so
            // AddSurroundingWalls starts again from the bare grid.
            Level.Grid(map, rows);
            map.ClearWalls();
            map.AddSurroundingWalls();
            // Passing first as the previous seed makes the entrance lead back: GetNextSeed at the
            // entrance must give first. After the mirrored call, GetNextSeed at the exit must give
            // second.
            map.AddPortals(second, first);

            Assert.Equal(first, map.GetNextSeed(entrance));

            Level.Grid(map, rows);
            map.ClearWalls();
            map.AddSurroundingWalls();
            map.AddPortals(first, second);

            Assert.Equal(second, map.GetNextSeed(exit));
        }

        [Fact]
        public void SeedRingWrapsAfterEachSeedOnce()
        {
            var map = new Map(5);
            // Of 37 draws, the first 36 are all different and the 37th repeats the first, which
            // makes a ring of 36 seeds.
            var seeds = Enumerable.Range(0, 37).Select(i => map.GetGoodSeed()).ToList();

            Assert.Equal(36, seeds.Take(36).Distinct().Count());
            Assert.Equal(seeds[0], seeds[36]);
        }

        [Fact]
        public void TombsStandOnAllFloorDiscsApart()
        {
            var generator = Scene.Build();
            var map = Level.Cave(60);
            map.AddMausoleums();
            map.SpawnMausoleums(generator.gameObject, generator.mausoleumPrefab);
            var tombs = Level.CellsOf(map, map.mausoleums);

            Assert.NotEmpty(tombs);
            // Every cell within squared distance 64 (eight cells) of a tomb must be floor, and
            // tombs stand more than 20 cells apart, since 400 is 20 squared.
            Assert.All(tombs, tomb => Assert.DoesNotContain(map.Cells.Cast<Cell>(), cell => Level.DistanceSquared(cell, tomb) <= 64 && cell.Type != CellType.Floor));
            Level.AssertApart(tombs, tombs, 400);
        }

        [Fact]
        public void MeshHasAPiecePerCellMergedAndTheNavmeshFromIt()
        {
            var generator = Scene.Build();
            var map = Level.Cave(60);
            map.AddSurroundingWalls();
            map.AddPortals(map.startSeed, 0);
            var floors = Level.CellsOfType(map, CellType.Floor).Count;
            var crossJunctions = Level.Walls(map).Count(wall => wall.Value.Type == WallType.CrossJunction);
            // The navmesh exists once per process and may already hold triangles from earlier
            // tests, so its size is read before the mesh is built and compared afterward.
            var navMesh = NavMesh.CalculateTriangulation().indices.Length / 3;

            map.CreateMesh(generator.gameObject, generator.tiles, null);
            var pieces = Level.Children(map.mesh).Select(piece => piece.name).ToList();

            // One quad, or two triangles, for each floor cell.
            Assert.Equal(2 * floors, Level.Triangles(map.mesh));
            Assert.Equal(navMesh + (2 * floors), NavMesh.CalculateTriangulation().indices.Length / 3);
            Assert.Single(pieces, "CombinedMesh");
            Assert.Single(pieces, "wallPortal(Clone)");
            Assert.Single(pieces, "wallPortalBlocked(Clone)");
            Assert.Equal(4 * crossJunctions, pieces.Count(name => name.StartsWith("wallCrossJunc")));
            // Each wall cell gives one piece and each cross junction gives four, so three more for
            // each junction. The extra 3 are CombinedMesh and the two portal pieces, whose cells
            // are of type Portal and are not counted as Wall.
            Assert.Equal(Level.CellsOfType(map, CellType.Wall).Count + (3 * crossJunctions) + 3, pieces.Count);
        }

        [Fact]
        public void MinimapShowsTheCurrentLevelsNavmeshOnly()
        {
            var generator = Scene.Build();
            var map = Level.Cave(60);
            map.CreateMesh(generator.gameObject, generator.tiles, null);
            map.CreateMiniMapMesh(generator.gameObject, null);
            var first = Level.Triangles(map.miniMapMesh);
            var firstFloors = Level.CellsOfType(map, CellType.Floor).Count;

            // Every cell is set empty, then a disc of radius 3 is made floor: the 29 cells with x²
            // + z² ≤ 9 around the centre.
            Level.Grid(map, Enumerable.Repeat(new string('#', 60), 60).ToArray());
            map.SpawnFloorTilesInCentreOfMap(3);
            map.CreateMesh(generator.gameObject, generator.tiles, null);
            map.CreateMiniMapMesh(generator.gameObject, null);

            Assert.Equal(14, map.miniMapMesh.layer);
            Assert.Equal(NavMesh.CalculateTriangulation().indices.Length / 3, Level.Triangles(map.miniMapMesh));
            // The navmesh drops the first cave's floor triangles when the second mesh is built, so
            // the minimap shrinks by 2 × firstFloors and gains 2 × 29.
            Assert.Equal(first - (2 * firstFloors) + (2 * 29), Level.Triangles(map.miniMapMesh));
        }

        [Fact]
        public void FloorDecorationLiesOnFloorCells()
        {
            var generator = Scene.Build();
            var map = Level.Cave(60);

            map.CreateFloorDecorationMesh(generator.gameObject, generator.tiles, null);
            var pieces = Level.Children(map.floorDecoration).Where(piece => piece.name != "CombinedMesh").ToList();

            Assert.NotEmpty(pieces);
            Assert.Single(Level.Children(map.floorDecoration), piece => piece.name == "CombinedMesh");
            // Each decoration piece besides the merged mesh must stand on a floor cell and carry
            // one of the three decoration prefixes.
            Assert.All(pieces, piece => Assert.Equal(CellType.Floor, map.GetCellFromWorldPosition(piece.transform.position).Type));
            Assert.All(pieces, piece => Assert.Matches("^(floorRare|plantCommon|floorCommon)Decoration", piece.name));
        }

        [Fact]
        public void DestroyMapRemovesTheLevelAndStartsAFreshChain()
        {
            var map = Level.Start().Map;
            var objects = new[] { map.mesh, map.miniMapMesh, map.floorDecoration, map.gameObjects, map.players, map.enemies, map.chests, map.mausoleums };

            map.DestroyMap();

            // All eight objects must compare equal to null, which for these objects means
            // destroyed. startSeed returns to 0, and the seed for the player's position must equal
            // it.
            Assert.All(objects, gameObject => Assert.True(gameObject == null));
            Assert.Equal(0, map.startSeed);
            Assert.Equal(map.GetNextSeed(map.player.transform.position), map.startSeed);
        }

        [Fact]
        public void CellsAndWorldPositionsMapOntoEachOther()
        {
            var map = new Map(20);
            map.FillCellsWithPerlinNoise(1.5f, 50);
            var cell = map.GetCell(new Cell(3, 17));
            var replacement = new Cell(CellType.Wall, 3, 17);

            // Cell centres sit at index − width / 2 + 0.5, so x = 3 − 10 + 0.5 = −6.5 and z = 17 −
            // 10 + 0.5 = 7.5.
            Assert.Equal(new Vector3(-6.5f, 0, 7.5f), map.GetWorldPostionFromCell(cell));
            Assert.Same(cell, map.GetCellFromWorldPosition(map.GetWorldPostionFromCell(cell)));
            // (−10, 0, −10) is the lower edge of cell (0, 0), the map's first cell.
            Assert.Same(map.GetCell(new Cell(0, 0)), map.GetCellFromWorldPosition(new Vector3(-10, 0, -10)));
            // The offsets are: rotation 0 gives +z, 90 gives +x, 180 gives −z and 270 gives −x.
            Assert.Equal(new[] { new Cell(3, 18), new Cell(4, 17), new Cell(3, 16), new Cell(2, 17) }, new[] { 0, 90, 180, 270 }.Select(rotation => map.GetCellWithRotationOffset(cell, rotation)));

            map.SetCell(replacement);

            // SetCell stores the given instance in place of the old one.
            Assert.Same(replacement, map.GetCell(new Cell(3, 17)));
        }

        private static string Piece(Map map, int x, int z)
        {
            // The walls table is read with a fresh Cell carrying only the coordinates.
            var wall = Level.Walls(map)[new Cell(x, z)];

            return $"{wall.Type} {wall.Rotation}";
        }
    }
}
