/*
 * Generates one grid-based level, draws it and populates it. A Perlin-noise fill, smoothing and
 * region clean-up shape Floor and Empty cells, then several wall passes turn Empty cells that
 * border floor into wall pieces, stored by cell in a dictionary. Chosen straight walls become
 * portals that carry table seeds, and each seed's portal set is stored so a revisited level keeps
 * its exits; GetNextSeed reads the portal at a position to choose the next seed. A second grid,
 * objectCells, records mausoleums, chests and actors so each spawn pass can keep its distance from
 * the others. The methods share mutable state (cells, walls, localPortals, lastPortal,
 * spawnPostion), so cells must exist before walls, walls before portals, lamps and chests, and
 * portals before meshes, game objects and the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityFramework.Audio;
using UnityFramework.GameObj.Actors;
using UnityFramework.Mesh;
using UnityFramework.Rendering;
using static UnityFramework.EventSystems.ExecuteEvents;
using Random = UnityEngine.Random;

namespace Assets.Scripts.Terrain
{
    public class Map
    {
        /// <summary>
        /// Live terrain grid indexed [x, z]. The constructor only allocates it, so every slot stays
        /// null until FillCellsWithPerlinNoise or SetCell fills it, and any method that reads cell
        /// types before then throws.
        /// </summary>
        private Cell[,] cells;
        /// <summary>
        /// Second grid of the same size for things placed over the terrain (Mausoleum, Object,
        /// Actor). Unlike cells, it is pre-filled with default cells, so radius checks against it
        /// work before anything has been placed.
        /// </summary>
        private Cell[,] objectCells;
        /// <summary>
        /// The constructor overwrites this value. It sets both grid sizes and bounds every x/z loop
        /// and range check, so it has to match the arrays' dimension.
        /// </summary>
        private int width = 14;
        /// <summary>
        /// Wall piece and rotation for each wall cell, looked up by Cell. AddWall removes before
        /// adding, so a cell has at most one entry.
        /// </summary>
        private Dictionary<Cell, Wall> walls = new Dictionary<Cell, Wall>();
        /// <summary>
        /// Portal layout per level, keyed by the seed that generated it. AddPortals stores cloned
        /// entries the first time a seed is seen, and later visits to that seed reuse them.
        /// </summary>
        private Dictionary<float, Dictionary<Cell, Portal>> portals = new Dictionary<float, Dictionary<Cell, Portal>>();
        /// <summary>
        /// Portals of the level currently being built. After AddPortals it is either a new
        /// dictionary or the stored one for the current seed. CreateMesh, CreateGameObjects and
        /// GetNextSeed all read it.
        /// </summary>
        private Dictionary<Cell, Portal> localPortals = new Dictionary<Cell, Portal>();
        private Navigation navigation = new Navigation();

        /// <summary>
        /// Parent objects built by the Create and Spawn methods. Except players, each is destroyed
        /// and rebuilt when its method runs again.
        /// </summary>
        public GameObject mesh;
        public GameObject miniMapMesh;
        public GameObject floorDecoration;
        public GameObject gameObjects;
        public GameObject players;
        public GameObject enemies;
        public GameObject chests;
        public GameObject mausoleums;
        /// <summary>
        /// Seed of the first level in the chain. GetNextSeed sets it when no portals are recorded.
        /// AddPortalEntrance compares against it to recognise the starting level, which gets no
        /// recorded way back.
        /// </summary>
        public float startSeed;

        /// <summary>
        /// Portal the player last went through, assigned by GetNextSeed. It is null before the
        /// first level and after a lookup that found no recorded portal. CreateGameObjects and
        /// SpawnPlayers use its type and rotation.
        /// </summary>
        private Portal lastPortal;

        /// <summary>
        /// Fixed table that GetGoodSeed walks through cyclically, starting at a random index.
        /// </summary>
        private float[] seeds = new float[]
        {
            610.4111f, 151.4194f, 896.7864f, 552.8064f, 222.4671f,
            443.7342f, 349.8159f, 399.8243f, 197.4255f, 124.5694f,
            386.7798f, 751.7988f, 592.41f, 769.8092f, 717.5033f,
            79.50633f, 563.1091f, 339.542f, 521.5436f, 40.70932f,
            812.3315f, 154.5244f, 523.5376f, 80.65939f, 283.2425f,
            55.83543f, 352.8472f, 488.7625f, 762.3455f, 242.8002f,
            45.48273f, 439.6462f, 704.4319f, 725.6656f, 627.462f,
            752.8353f
        };

        /// <summary>
        /// Where SpawnPlayers puts the player. AddPortalEntrance sets it on the starting level, and
        /// CreateGameObjects overrides it beside the portal opposite the one just used. DestroyMap
        /// resets it to zero.
        /// </summary>
        private Vector3 spawnPostion;

        /// <summary>
        /// The single player instance. SpawnPlayers creates it once and moves it on later levels.
        /// </summary>
        public GameObject player;

        /// <summary>
        /// Next index into seeds. The constructor randomises it once, and GetGoodSeed advances it.
        /// </summary>
        private int seedIndex;

        /// <summary>
        /// Allocates both grids at width × width but fills only objectCells with default cells. The
        /// terrain grid waits for FillCellsWithPerlinNoise.
        /// </summary>
        public Map(int width)
        {
            this.width = width;
            cells = new Cell[this.width, this.width];

            objectCells = new Cell[this.width, this.width];

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    objectCells[x, z] = new Cell();
                }
            }

            // With int bounds, Random.Range excludes the upper value, so the start index runs from
            // 0 to seeds.Length - 1.
            seedIndex = Random.Range(0, seeds.Length);
        }

        public Cell[,] Cells => cells;

        public int Width => width;

        /// <summary>
        /// Returns the seed at the current index, then advances it, wrapping after the last entry:
        /// with the 36 entries, index 35 is followed by 0. Each call consumes one seed, so both
        /// AddPortalExit and GetNextSeed move the shared sequence forward.
        /// </summary>
        public float GetGoodSeed()
        {
            var goodSeed = seeds[seedIndex];

            if (seedIndex < seeds.Length - 1)
            {
                seedIndex++;
            }
            else
            {
                seedIndex = 0;
            }

            return goodSeed;
        }

        /// <summary>
        /// Tears down every generated object and forgets the portal history, so the next
        /// GetNextSeed sees no portals and starts a new chain with a new startSeed. The terrain
        /// grid and seedIndex are kept.
        /// </summary>
        public void DestroyMap()
        {
            UnityEngine.Object.Destroy(floorDecoration);
            UnityEngine.Object.Destroy(gameObjects);
            // DestroyPlayers uses DestroyImmediate, so players compares equal to null straight
            // away and a later SpawnPlayers builds a fresh player.
            DestroyPlayers();
            DestroyEnemies();
            // Also reallocates objectCells, clearing the marks that the spawn radius checks read.
            DestroyGameObjects();
            UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(miniMapMesh);
            walls.Clear();
            portals.Clear();
            localPortals.Clear();
            lastPortal = null;
            spawnPostion = Vector3.zero;
            startSeed = 0;
        }

        /// <summary>
        /// Turns the first straight wall facing rotation 0 into a portal, scanning x then z upward.
        /// On the starting level no entrance portal is recorded; the portal cell only marks the
        /// spawn, one unit in +z from the wall centre, on the floor it faces. Does nothing if no
        /// such wall exists.
        /// </summary>
        private void AddPortalEntrance(float seed, float previousSeed, bool hasLocalPortals)
        {
            // Candidate walls are read from the cloned grid, and the chosen cell is retyped on the
            // live grid.
            var clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    if (clonedCells[x, z].Type == CellType.Wall &&
                        walls.TryGetValue(clonedCells[x, z], out var wall) &&
                        wall.Type == WallType.Straight &&
                        wall.Rotation == 0)
                    {
                        // On later levels the entrance leads back: its Portal stores previousSeed
                        // and keeps rotation 0 from the wall it replaces. On a revisit
                        // hasLocalPortals is false and the stored dictionary already holds this
                        // entry, so only the cell type is set.
                        if (seed != startSeed)
                        {
                            if (hasLocalPortals)
                            {
                                localPortals.Add(cells[x, z], new Portal(PortalType.Entrance, 0, previousSeed));
                            }

                            cells[x, z].SetType(CellType.Portal);
                        }
                        else
                        {
                            // The cell still becomes a Portal. With no Portal recorded for it,
                            // CreateMesh draws it with the blocked piece and CreateGameObjects
                            // places nothing there.
                            spawnPostion = GetWorldPostionFromCell(cells[x, z]) + new Vector3(0, 0, 1);
                            cells[x, z].SetType(CellType.Portal);
                        }

                        // Only the first wall that matches in x-then-z order is converted.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror image of the entrance search. It scans from the far corner down and converts the
        /// first straight wall at rotation 180 that has no Portal cell within radius 3. The
        /// entrance is already a Portal on the live grid by then, which keeps the two apart;
        /// calling this first would drop that spacing. If no wall qualifies, the level gets no
        /// exit.
        /// </summary>
        private void AddPortalExit(float seed, bool hasLocalPortals)
        {
            var clonedCells = GetClonedCells();

            for (var x = width - 1; x >= 0; x--)
            {
                for (var z = width - 1; z >= 0; z--)
                {
                    if (clonedCells[x, z].Type == CellType.Wall &&
                        walls.TryGetValue(clonedCells[x, z], out var wall) &&
                        wall.Type == WallType.Straight &&
                        wall.Rotation == 180 &&
                        !IsCellWithinRadiusOfCellType(cells, clonedCells[x, z], CellType.Portal, 3))
                    {
                        if (hasLocalPortals)
                        {
                            // A new exit draws its destination seed from GetGoodSeed. On a revisit
                            // this branch is skipped, so the stored exit keeps the seed it drew
                            // the first time.
                            localPortals.Add(cells[x, z], new Portal(PortalType.Exit, 180, GetGoodSeed()));
                        }

                        cells[x, z].SetType(CellType.Portal);

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Places the portal cells for the level generated from seed. A known seed gets its stored
        /// dictionary back, and its walls are only retyped. A new seed fills a new dictionary and
        /// stores cloned keys and values under seed. Both searches look up wall pieces, so this
        /// must run after AddSurroundingWalls.
        /// </summary>
        public void AddPortals(float seed, float previousSeed)
        {
            // On a miss, TryGetValue sets localPortals to null, and the else branch replaces it
            // with a new dictionary.
            if (portals.TryGetValue(seed, out localPortals))
            {
                AddPortalEntrance(seed, previousSeed, false);
                AddPortalExit(seed, false);
            }
            else
            {
                localPortals = new Dictionary<Cell, Portal>();
                AddPortalEntrance(seed, previousSeed, true);
                AddPortalExit(seed, true);
            }

            // Only true on the first visit. The stored dictionary holds clones, not the live
            // dictionary's own Cell and Portal objects.
            if (!portals.ContainsKey(seed))
            {
                var clonedPortals = localPortals.ToDictionary(entry => (Cell)entry.Key.Clone(), entry => (Portal)entry.Value.Clone());
                portals.Add(seed, clonedPortals);
            }
        }

        /// <summary>
        /// Turns Empty cells into wall pieces in five passes. Each pass reads types from a clone
        /// taken after the previous pass and writes to the live cells, so walls from earlier passes
        /// count in later ones. Pass one places pieces beside floor. Passes two and three fill
        /// Empty gaps between walls with inside corners and cross junctions. Pass four upgrades
        /// walls with three or four wall neighbours to cross junctions. The last pass makes corners
        /// double-sided. AddWall replaces entries, so a cell's piece can change between passes.
        /// </summary>
        public void AddSurroundingWalls()
        {
            var clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    // The neighbourhood is measured against Floor: Count chooses the piece family
                    // and Cost the orientation. Count/Cost pairs not listed, and counts of 0 or 4,
                    // leave the cell Empty.
                    if (clonedCells[x, z].Type == CellType.Empty)
                    {
                        var neighbourhood = Tools.GetNeumannNeighbourhood(this, clonedCells, clonedCells[x, z], CellType.Floor);

                        switch (neighbourhood.Count)
                        {
                            case 1:
                                switch (neighbourhood.Cost)
                                {
                                    case 1:
                                        AddWall(cells[x, z], WallType.Straight, 0);
                                        break;
                                    case 2:
                                        AddWall(cells[x, z], WallType.Straight, 90);
                                        break;
                                    case 3:
                                        AddWall(cells[x, z], WallType.Straight, 180);
                                        break;
                                    case 6:
                                        AddWall(cells[x, z], WallType.Straight, 270);
                                        break;
                                }
                                break;
                            // Two floor neighbours give a Corner for four Cost values and a
                            // double-sided straight piece for two others.
                            case 2:
                                switch (neighbourhood.Cost)
                                {
                                    case 7:
                                        AddWall(cells[x, z], WallType.Corner, 0);
                                        break;
                                    case 3:
                                        AddWall(cells[x, z], WallType.Corner, 90);
                                        break;
                                    case 5:
                                        AddWall(cells[x, z], WallType.Corner, 180);
                                        break;
                                    case 9:
                                        AddWall(cells[x, z], WallType.Corner, 270);
                                        break;
                                    case 4:
                                        AddWall(cells[x, z], WallType.StraightDbl, 0);
                                        break;
                                    case 8:
                                        AddWall(cells[x, z], WallType.StraightDbl, 90);
                                        break;
                                }
                                break;
                            // Three floor neighbours give an Enclosed piece, whose rotation comes
                            // from Cost.
                            case 3:
                                switch (neighbourhood.Cost)
                                {
                                    case 9:
                                        AddWall(cells[x, z], WallType.Enclosed, 0);
                                        break;
                                    case 6:
                                        AddWall(cells[x, z], WallType.Enclosed, 90);
                                        break;
                                    case 11:
                                        AddWall(cells[x, z], WallType.Enclosed, 180);
                                        break;
                                    case 10:
                                        AddWall(cells[x, z], WallType.Enclosed, 270);
                                        break;
                                }
                                break;
                        }
                    }
                }
            }

            // Second pass: cells still Empty are measured against the walls placed so far, and
            // exactly two wall neighbours give an inside corner.
            clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    if (clonedCells[x, z].Type == CellType.Empty)
                    {
                        var neighbourhood = Tools.GetWallNeighbourhood(this, clonedCells, clonedCells[x, z], walls);

                        if (neighbourhood.Count == 2)
                        {
                            switch (neighbourhood.Cost)
                            {
                                case 7:
                                    AddWall(cells[x, z], WallType.InsideCorner, 0);
                                    break;
                                case 3:
                                    AddWall(cells[x, z], WallType.InsideCorner, 90);
                                    break;
                                case 5:
                                    AddWall(cells[x, z], WallType.InsideCorner, 180);
                                    break;
                                case 9:
                                    AddWall(cells[x, z], WallType.InsideCorner, 270);
                                    break;
                            }
                        }
                    }
                }
            }

            // Third pass: Empty cells with three or four wall neighbours become cross junctions.
            clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    if (clonedCells[x, z].Type == CellType.Empty)
                    {
                        var neighbourhood = Tools.GetWallNeighbourhood(this, clonedCells, clonedCells[x, z], walls);

                        switch (neighbourhood.Count)
                        {
                            case 3:
                            case 4:
                                AddWall(cells[x, z], WallType.CrossJunction, 0);
                                break;
                        }
                    }
                }
            }

            // Fourth pass covers cells already typed Wall. When three or four walls touch one, its
            // piece becomes CrossJunction. The fresh clone makes the third pass's junctions count
            // as neighbours.
            clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    if (clonedCells[x, z].Type == CellType.Wall)
                    {
                        var neighbourhood = Tools.GetWallNeighbourhood(this, clonedCells, clonedCells[x, z], walls);

                        switch (neighbourhood.Count)
                        {
                            case 3:
                            case 4:
                                AddWall(cells[x, z], WallType.CrossJunction, 0);
                                break;
                        }
                    }
                }
            }

            // A corner or inside corner with floor diagonally behind it has floor on both faces, so
            // it becomes the double-sided piece of its kind at the same rotation. The snapshot cell
            // works as the key because the walls dictionary matches cells by equality.
            clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    if (clonedCells[x, z].Type == CellType.Wall && walls.TryGetValue(clonedCells[x, z], out var wall))
                    {
                        if (wall.Type == WallType.Corner || wall.Type == WallType.InsideCorner)
                        {
                            // The returned cell carries the clone's type at the diagonal position,
                            // or OutOfBounds off the grid, which never equals Floor.
                            var cellDiagonallyBehind = GetCellDiagonallyBehind(clonedCells, clonedCells[x, z], wall);

                            if (cellDiagonallyBehind.Type == CellType.Floor)
                            {
                                switch (wall.Type)
                                {
                                    case WallType.Corner:
                                        // The cloned cell is passed as the key rather than
                                        // cells[x, z]. The live cell is already Wall from the
                                        // earlier passes.
                                        AddWall(clonedCells[x, z], WallType.CornerDbl, wall.Rotation);
                                        break;
                                    case WallType.InsideCorner:
                                        AddWall(clonedCells[x, z], WallType.InsideCornerDbl, wall.Rotation);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forgets every wall piece but leaves the cells typed Wall. Until walls are rebuilt,
        /// CreateMesh and CreateGameObjects draw nothing for those cells, and SpawnChests finds no
        /// wall to use.
        /// </summary>
        public void ClearWalls()
        {
            walls.Clear();
        }

        /// <summary>
        /// Greedy lamp placement. Cells are visited in array order, with z changing fastest, and a
        /// Straight or Corner wall becomes its lamp variant when no StraightLamp or CornerLamp is
        /// found among the wall cells within radius 10. The type is set on the stored Wall itself,
        /// so later cells see earlier lamps and lamps end up spaced apart. Other pieces never
        /// become lamps.
        /// </summary>
        public void ReplaceWallsWithLights()
        {
            foreach (var cell in cells)
            {
                if (cell.Type == CellType.Wall)
                {
                    if (walls.TryGetValue(cell, out var wall))
                    {
                        // The disc includes the centre, which is this wall, so the list is never
                        // empty here.
                        var cellsWithinRadiusOfCells = GetCellsWithinRadiusOfCell(cells, cell, CellType.Wall, 10);

                        switch (wall.Type)
                        {
                            case WallType.Straight:
                                if (cellsWithinRadiusOfCells.Count > 0)
                                {
                                    foreach (var nCell in cellsWithinRadiusOfCells)
                                    {
                                        if (!GetWallsInCells(cellsWithinRadiusOfCells).Any(w => w.Type == WallType.StraightLamp))
                                        {
                                            if (!GetWallsInCells(cellsWithinRadiusOfCells).Any(w => w.Type == WallType.CornerLamp))
                                            {
                                                walls[cell].SetType(WallType.StraightLamp);
                                            }
                                        }
                                    }
                                }
                                break;
                            case WallType.Corner:
                                if (cellsWithinRadiusOfCells.Count > 0)
                                {
                                    foreach (var nCell in cellsWithinRadiusOfCells)
                                    {
                                        if (!GetWallsInCells(cellsWithinRadiusOfCells).Any(w => w.Type == WallType.StraightLamp))
                                        {
                                            if (!GetWallsInCells(cellsWithinRadiusOfCells).Any(w => w.Type == WallType.CornerLamp))
                                            {
                                                walls[cell].SetType(WallType.CornerLamp);
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the neighbour that a piece rotated by Quaternion.Euler(0, rotation, 0) faces: 0
        /// is +z, 90 is +x, 180 is -z and 270 is -x. Any other value falls back to +z. The result
        /// is a new cell with no bounds check. Example: a straight wall at (4, 6) with rotation 180
        /// gives (4, 5).
        /// </summary>
        public Cell GetCellWithRotationOffset(Cell cell, int rotation)
        {
            switch (rotation)
            {
                case 0:
                    return new Cell(cell.X, cell.Z + 1);
                case 90:
                    return new Cell(cell.X + 1, cell.Z);
                case 180:
                    return new Cell(cell.X, cell.Z - 1);
                case 270:
                    return new Cell(cell.X - 1, cell.Z);
            }

            return new Cell(cell.X, cell.Z + 1);
        }

        /// <summary>
        /// Returns the grid's own instance at currentCell's coordinates, for example to turn a copy
        /// back into the live cell. Coordinates outside the grid throw.
        /// </summary>
        public Cell GetCell(Cell currentCell)
        {
            return cells[currentCell.X, currentCell.Z];
        }

        /// <summary>
        /// Inverse of GetWorldPostionFromCell: it shifts by half the width and truncates. With
        /// width 14, x = -6.5 gives (int)0.5 = 0 and x = 6.5 gives 13. The int cast truncates
        /// toward zero, so x = -7.5 also lands on 0, and positions further out throw
        /// IndexOutOfRangeException.
        /// </summary>
        public Cell GetCellFromWorldPosition(Vector3 position)
        {
            return cells[(int)((width * 0.5) + position.x), (int)((width * 0.5) + position.z)];
        }

        /// <summary>
        /// Centre of the cell in world space, with the grid centred on the origin, one unit per
        /// cell, at height 0. With width 14, cell 0 maps to -6.5 and cell 13 to 6.5.
        /// </summary>
        public Vector3 GetWorldPostionFromCell(Cell cell)
        {
            return new Vector3(
                (-this.width * 0.5f) + cell.X + 0.5f, 0, (-this.width * 0.5f) + cell.Z + 0.5f);
        }

        /// <summary>
        /// Chooses the seed of the next level. If the current level recorded portals, the portal at
        /// portalPosition supplies its stored seed: the previous level for an entrance, the
        /// pre-drawn destination for an exit. A position with no recorded portal gets a fresh table
        /// seed. If no portals are recorded, as before the first level, after DestroyMap or on a
        /// level where no exit wall was found, the new seed also becomes startSeed.
        /// </summary>
        public float GetNextSeed(Vector3 portalPosition)
        {
            var seed = 0f;

            if (localPortals.Count > 0)
            {
                // TryGetValue writes lastPortal even on a miss, where it becomes null, so
                // SpawnPlayers then leaves the player's rotation unchanged.
                if (localPortals.TryGetValue(GetCellFromWorldPosition(portalPosition), out lastPortal))
                {
                    seed = lastPortal.Seed;
                }
                else
                {
                    seed = GetGoodSeed();
                }
            }
            else
            {
                seed = GetGoodSeed();
                startSeed = seed;
            }

            return seed;
        }

        /// <summary>
        /// Seeds the terrain. Border cells are always Empty, and an interior cell is Empty when the
        /// noise value times 100 is below fillPercent. Example: with fillPercent 45, noise 0.30
        /// gives 30 &lt; 45 and the cell is Empty, while noise 0.60 gives Floor. SetCell replaces
        /// the Cell objects, so walls keys and other references taken from the old grid no longer
        /// point at live cells.
        /// </summary>
        public void FillCellsWithPerlinNoise(float seedHashCode, float fillPercent)
        {
            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    // The same seed shifts both axes, so a seed always reproduces its layout. The
                    // 0.1 offset keeps samples off the integer lattice, where Perlin noise repeats
                    // one value, when seedHashCode is a whole number.
                    var perlinNoise = Mathf.PerlinNoise(x + 0.1f + seedHashCode, z + 0.1f + seedHashCode);

                    if (x == 0 || x == width - 1 || z == 0 || z == width - 1)
                    {
                        SetCell(new Cell(CellType.Empty, x, z));
                    }
                    else
                    {
                        if (perlinNoise * 100 < fillPercent)
                        {
                            SetCell(new Cell(CellType.Empty, x, z));
                        }
                        else
                        {
                            SetCell(new Cell(CellType.Floor, x, z));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forces a filled disc of floor around cell (Width / 2, Width / 2), including any border
        /// cells it reaches. An offset qualifies when x² + z² ≤ radius². Example: radius 2 gives 5
        /// cells at x = 0, 3 at each of x = ±1 and 1 at each of x = ±2, 13 in all.
        /// </summary>
        public void SpawnFloorTilesInCentreOfMap(int radius)
        {
            var cell = new Cell(Width / 2, Width / 2);

            for (var x = -radius; x <= radius; x++)
            {
                for (var z = -radius; z <= radius; z++)
                {
                    if (x * x + z * z <= radius * radius)
                    {
                        if (cell.X + x >= 0 && cell.X + x < Width && cell.Z + z >= 0 && cell.Z + z < Width)
                        {
                            cells[cell.X + x, cell.Z + z].SetType(CellType.Floor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the largest connected floor region, turns every other region Empty, and
        /// returns the kept region's size, or 0 when there is no floor. Regions are gathered by
        /// flood fill over the cloned grid, and the live grid changes only in the clearing loop. On
        /// a tie, First keeps the earliest region found in array order, where z changes fastest.
        /// </summary>
        public int RemoveUnconnectedFloorsAndReturnBiggestFloorCount()
        {
            var clonedCells = GetClonedCells();
            var floors = new List<List<Cell>>();
            var biggestFloorCount = 0;

            foreach (var cell in clonedCells)
            {
                if (cell.Type == CellType.Floor)
                {
                    var floor = new List<Cell>();
                    Tools.FloodFill(ref floor, this, clonedCells, cell, CellType.Floor, CellType.Fill);

                    if (floor.Count > 0)
                    {
                        floors.Add(floor);
                    }
                }
            }

            if (floors.Count > 0)
            {
                biggestFloorCount = floors.Max(floor => floor.Count);
                var biggestFloor = floors.First(floor => floor.Count == biggestFloorCount);
                floors.Remove(biggestFloor);

                foreach (var floor in floors)
                {
                    foreach (var cell in floor)
                    {
                        cells[cell.X, cell.Z].SetType(CellType.Empty);
                    }
                }
            }

            return biggestFloorCount;
        }

        /// <summary>
        /// Fills small pockets. Every connected Empty region with fewer cells than
        /// emptyToFloorConversion becomes Floor. The test is strict, so with 10 a 9-cell pocket
        /// fills and a 10-cell one stays.
        /// </summary>
        public void ReplaceEmptysWithFloors(int emptyToFloorConversion)
        {
            var clonedCells = GetClonedCells();
            var emptys = new List<List<Cell>>();

            foreach (var cell in clonedCells)
            {
                if (cell.Type == CellType.Empty)
                {
                    var empty = new List<Cell>();
                    Tools.FloodFill(ref empty, this, clonedCells, cell, CellType.Empty, CellType.Fill);

                    if (empty.Count > 0)
                    {
                        emptys.Add(empty);
                    }
                }
            }

            if (emptys.Count > 0)
            {
                foreach (var empty in emptys)
                {
                    if (empty.Count < emptyToFloorConversion)
                    {
                        foreach (var cell in empty)
                        {
                            cells[cell.X, cell.Z].SetType(CellType.Floor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the given instance at its own coordinates, replacing the previous object rather
        /// than just its type. Out-of-range coordinates throw.
        /// </summary>
        public void SetCell(Cell cell)
        {
            cells[cell.X, cell.Z] = cell;
        }

        /// <summary>
        /// Changes only the size used by loops and bounds checks; neither grid is reallocated.
        /// Later calls need the value to stay within the arrays' dimension, because loops up to
        /// width index both grids.
        /// </summary>
        public void SetWidth(int width)
        {
            this.width = width;
        }

        /// <summary>
        /// One cellular-automaton step. Each cell's Moore neighbourhood of Empty cells is read from
        /// the cloned grid, and results are written to the live grid. An Empty cell with fewer than
        /// emptyToFloorConversion Empty neighbours turns Floor; a Floor cell with more than
        /// floorToEmptyConversion turns Empty. Example with 4 and 4: an Empty cell with 3 such
        /// neighbours becomes Floor, a Floor cell with 5 becomes Empty, and a Floor cell with
        /// exactly 4 stays.
        /// </summary>
        public void SmoothCells(int emptyToFloorConversion, int floorToEmptyConversion)
        {
            var clonedCells = GetClonedCells();

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    var neighbourhood = Tools.GetMooreNeighbourhood(this, clonedCells, clonedCells[x, z], CellType.Empty);

                    if (clonedCells[x, z].Type == CellType.Empty && neighbourhood.Count < emptyToFloorConversion)
                    {
                        cells[x, z].SetType(CellType.Floor);
                    }
                    else if (clonedCells[x, z].Type == CellType.Floor && neighbourhood.Count > floorToEmptyConversion)
                    {
                        cells[x, z].SetType(CellType.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the visible level under a new static "Mesh" object: floor tiles, wall pieces by
        /// type and rotation, portal pieces and mausoleums. It then merges the children with
        /// CombineMeshesFromChildren and rebuilds the nav meshes from the result. Wall cells with
        /// no dictionary entry produce nothing. cells, walls, localPortals and objectCells must
        /// already be built for this level.
        /// </summary>
        public void CreateMesh(GameObject parent, Tiles tiles, Material mapMeshMaterial)
        {
            // Unity's Destroy is deferred to the end of the frame, so the old object can still
            // exist next to the new one until then.
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }

            mesh = new GameObject("Mesh");
            mesh.transform.SetParent(parent.transform);
            mesh.isStatic = true;

            foreach (var cell in cells)
            {
                var position = GetWorldPostionFromCell(cell);

                switch (cell.Type)
                {
                    case CellType.Floor:
                        var floorGameObject = UnityEngine.Object.Instantiate(tiles.floor, position, tiles.floor.transform.rotation);
                        floorGameObject.transform.SetParent(mesh.transform);
                        break;
                    case CellType.Wall:
                        if (walls.TryGetValue(cell, out var wall))
                        {
                            switch (wall.Type)
                            {
                                // Lamp variants take a random prefab from their array but keep the
                                // wall's rotation, because random rotation is off.
                                case WallType.StraightLamp:
                                    var straightLampGameObject = CreateRandomObject(tiles.wallStraightLamp, position, false, wall.Rotation);
                                    straightLampGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.Straight:
                                    var straightGameObject = UnityEngine.Object.Instantiate(tiles.wallStraight, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    straightGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.StraightDbl:
                                    var straightDblGameObject = UnityEngine.Object.Instantiate(tiles.wallStraightDbl, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    straightDblGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.CornerLamp:
                                    var cornerLampGameObject = CreateRandomObject(tiles.wallCornerLamp, position, false, wall.Rotation);
                                    cornerLampGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.Corner:
                                    var cornerGameObject = UnityEngine.Object.Instantiate(tiles.wallCorner, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    cornerGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.CornerDbl:
                                    var cornerDblGameObject = UnityEngine.Object.Instantiate(tiles.wallCornerDbl, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    cornerDblGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.InsideCorner:
                                    var insideCornerGameObject = UnityEngine.Object.Instantiate(tiles.wallInsideCorner, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    insideCornerGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.InsideCornerDbl:
                                    var insideCornerDblGameObject = UnityEngine.Object.Instantiate(tiles.wallInsideCornerDbl, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    insideCornerDblGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.Enclosed:
                                    var enclosedGameObject = UnityEngine.Object.Instantiate(tiles.wallEnclosed, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    enclosedGameObject.transform.SetParent(mesh.transform);
                                    break;
                                case WallType.CrossJunction:
                                    // A cross junction is built from four quarter pieces, each
                                    // chosen by its neighbour on that side.
                                    CreateCrossJunctionMesh(mesh, position, cell, tiles);
                                    break;
                            }
                        }
                        break;
                    case CellType.Portal:
                        GameObject portalGameObject;
                        // A recorded portal gets the open piece at its stored rotation. A Portal
                        // cell with no record, such as the starting level's entrance, gets the
                        // blocked piece with no rotation.
                        if (localPortals.TryGetValue(cell, out var portal))
                        {
                            portalGameObject = UnityEngine.Object.Instantiate(tiles.wallPortal, position, Quaternion.Euler(0, portal.Rotation, 0));
                            portalGameObject.transform.SetParent(mesh.transform);
                        }
                        else
                        {
                            portalGameObject = UnityEngine.Object.Instantiate(tiles.wallPortalBlocked, position, Quaternion.identity);
                            portalGameObject.transform.SetParent(mesh.transform);
                        }
                        break;
                }
            }

            // Mausoleums exist only on objectCells. They go under the same parent, so they are
            // merged into the combined mesh and handed to the nav-mesh rebuild. Each gets a random
            // yaw, so every rebuild turns them differently.
            foreach (var cell in objectCells)
            {
                var position = GetWorldPostionFromCell(cell);

                switch (cell.Type)
                {
                    case CellType.Mausoleum:
                        var mausoleumGameObject = UnityEngine.Object.Instantiate(tiles.mausoleum, position, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
                        mausoleumGameObject.transform.SetParent(mesh.transform);
                        break;
                }
            }

            // The nav-mesh rebuild receives these combined meshes, so combining must happen first.
            var combinedMeshes = UnityFramework.Mesh.Tools.CombineMeshesFromChildren(mesh, 0, mapMeshMaterial, true);

            navigation.RemoveNavMesh();
            navigation.CreateNavMeshes(this, parent, combinedMeshes);
        }

        /// <summary>
        /// Builds the mini-map from the currently loaded nav mesh rather than from the cells, so it
        /// shows walkable area and has to run after CreateMesh has rebuilt navigation.
        /// </summary>
        public void CreateMiniMapMesh(GameObject parent, Material mapMeshMaterial)
        {
            if (miniMapMesh != null)
            {
                UnityEngine.Object.Destroy(miniMapMesh);
            }

            miniMapMesh = new GameObject("MiniMapMesh");
            miniMapMesh.transform.SetParent(parent.transform);
            miniMapMesh.isStatic = true;
            miniMapMesh.layer = 14;

            var meshFilter = miniMapMesh.AddComponent<MeshFilter>();
            var meshRenderer = miniMapMesh.AddComponent<MeshRenderer>();
            if (mapMeshMaterial != null)
            {
                meshRenderer.material = mapMeshMaterial;
            }

            // The local mesh hides the Map.mesh field. Here it is the new UnityEngine.Mesh, filled
            // with the triangulation's vertices and indices.
            var triangulation = NavMesh.CalculateTriangulation();
            var mesh = new UnityEngine.Mesh();

            mesh.vertices = triangulation.vertices;
            mesh.triangles = triangulation.indices;

            meshFilter.mesh = null;
            meshFilter.mesh = mesh;
        }

        /// <summary>
        /// Scatters decoration on floor cells through chained rolls. Random.Range(0, 60) == 1 gives
        /// a rare item; failing that, a 1-in-30 roll gives a plant; failing both, a 1-in-3 roll
        /// gives a common item. Overall that is about 1.7% rare, 3.3% plants, 31.7% common and the
        /// rest bare. Rare and common items get a random yaw, while plants keep rotation 0. The
        /// children are then combined with the decoration material.
        /// </summary>
        public void CreateFloorDecorationMesh(GameObject parent, Tiles tiles, Material mapDecorationMaterial)
        {
            if (floorDecoration != null)
            {
                UnityEngine.Object.Destroy(floorDecoration);
            }

            floorDecoration = new GameObject("FloorDecoration");
            floorDecoration.transform.SetParent(parent.transform);
            floorDecoration.isStatic = true;

            foreach (var cell in cells)
            {
                var position = GetWorldPostionFromCell(cell);

                switch (cell.Type)
                {
                    case CellType.Floor:
                        if (Random.Range(0, 60) == 1)
                        {
                            var floorRareDecorationGameObject = CreateRandomObject(tiles.floorRareDecoration, position, true);
                            floorRareDecorationGameObject.transform.SetParent(floorDecoration.transform);
                        }
                        else if (Random.Range(0, 30) == 1)
                        {
                            var plantCommonDecorationGameObject = CreateRandomObject(tiles.plantCommonDecoration, position);
                            plantCommonDecorationGameObject.transform.SetParent(floorDecoration.transform);
                        }
                        else if (Random.Range(0, 3) == 1)
                        {
                            var floorCommonDecorationGameObject = CreateRandomObject(tiles.floorCommonDecoration, position, true);
                            floorCommonDecorationGameObject.transform.SetParent(floorDecoration.transform);
                        }
                        break;
                }
            }

            UnityFramework.Mesh.Tools.CombineMeshesFromChildren(floorDecoration, 0, mapDecorationMaterial, false);
        }

        /// <summary>
        /// Places objects that stay separate from the combined mesh: portal objects for recorded
        /// portals, and lamp fixtures for lamp walls. It also moves spawnPostion beside the portal
        /// opposite the one just used, so it runs after AddPortals and before SpawnPlayers.
        /// </summary>
        public void CreateGameObjects(GameObject parent, Tiles tiles)
        {
            if (gameObjects != null)
            {
                UnityEngine.Object.Destroy(gameObjects);
            }

            gameObjects = new GameObject("GameObjects");
            gameObjects.transform.SetParent(parent.transform);

            foreach (var cell in cells)
            {
                var position = GetWorldPostionFromCell(cell);

                switch (cell.Type)
                {
                    case CellType.Portal:
                        GameObject portalGameObject;
                        if (localPortals.TryGetValue(cell, out var portal))
                        {
                            switch (portal.PortalType)
                            {
                                case PortalType.Exit:
                                    portalGameObject = UnityEngine.Object.Instantiate(tiles.portalDown, position, Quaternion.Euler(0, portal.Rotation, 0));
                                    portalGameObject.transform.SetParent(gameObjects.transform);

                                    // Arriving through an entrance means going back a level, so
                                    // the player appears one unit toward -z of this level's exit.
                                    // A piece at rotation 180 faces -z.
                                    if (lastPortal != null)
                                    {
                                        if (lastPortal.PortalType == PortalType.Entrance)
                                        {
                                            spawnPostion = position - new Vector3(0, 0, 1);
                                        }
                                    }

                                    break;

                                case PortalType.Entrance:
                                    portalGameObject = UnityEngine.Object.Instantiate(tiles.portalUp, position, Quaternion.Euler(0, portal.Rotation, 0));
                                    portalGameObject.transform.SetParent(gameObjects.transform);

                                    if (lastPortal != null)
                                    {
                                        if (lastPortal.PortalType == PortalType.Exit)
                                        {
                                            // Offset toward +z, in front of an entrance facing 0.
                                            spawnPostion = position + new Vector3(0, 0, 1);
                                        }
                                    }

                                    break;
                            }
                        }
                        break;
                    case CellType.Wall:
                        if (walls.TryGetValue(cell, out var wall))
                        {
                            switch (wall.Type)
                            {
                                case WallType.StraightLamp:
                                    // The prefab's own position is added as an offset along the
                                    // world axes, and the instance is then turned to the wall's
                                    // rotation.
                                    var straightLampGameObject = UnityEngine.Object.Instantiate(tiles.straightLamp, position + tiles.straightLamp.transform.position, Quaternion.Euler(0, wall.Rotation, 0));
                                    straightLampGameObject.transform.SetParent(gameObjects.transform);
                                    break;
                                case WallType.CornerLamp:
                                    var cornerLampGameObject = UnityEngine.Object.Instantiate(tiles.cornerLamp, position + tiles.cornerLamp.transform.position, Quaternion.Euler(0, wall.Rotation, 0));
                                    cornerLampGameObject.transform.SetParent(gameObjects.transform);
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the player once under a "Players" parent and moves that same player on later
        /// levels. After a portal it faces lastPortal.Rotation + 180: leaving by an exit at 180
        /// gives 360, facing +z away from the new entrance, and leaving by an entrance at 0 gives
        /// 180, facing -z away from the exit. It then resets health and mesh-effect receivers
        /// reached by ExecuteDown from parent, and points camera and audio-listener receivers
        /// reached by ExecuteUp at the player.
        /// </summary>
        public void SpawnPlayers(GameObject parent, GameObject playerPrefab)
        {
            if (players == null)
            {
                players = new GameObject("Players");
                players.transform.SetParent(parent.transform);

                player = UnityEngine.Object.Instantiate(playerPrefab, spawnPostion, playerPrefab.transform.rotation);
                player.transform.SetParent(players.transform);
            }

            if (lastPortal != null)
            {
                player.transform.position = spawnPostion;
                player.transform.rotation = Quaternion.Euler(0, lastPortal.Rotation + 180, 0);
            }
            else
            {
                player.transform.position = spawnPostion;
            }

            // Reactivates the group if DisablePlayers hid it.
            players.SetActive(true);

            // Marks the spawn cell as Actor on objectCells so SpawnEnemies keeps enemies at least
            // three cells away; call this before SpawnEnemies. spawnPostion has to lie inside the
            // grid or the lookup throws. Its reset value of zero maps to the centre cell, (7, 7)
            // for width 14.
            var cell = GetCellFromWorldPosition(spawnPostion);
            var objectCell = new Cell(cell.X, cell.Z);
            objectCell.SetType(CellType.Actor);
            objectCells[cell.X, cell.Z] = objectCell;

            parent.ExecuteDown<IHealth>(handler: (receiver, eventData) =>
            {
                receiver.ResetBehaviour();
            });

            parent.ExecuteDown<IMeshEffects>(handler: (receiver, eventData) =>
            {
                receiver.ResetBehaviour();
            });

            parent.ExecuteUp<ICamera>(handler: (receiver, eventData) =>
            {
                receiver.SetTarget(player);
            });

            parent.ExecuteUp<IAudioListener>(handler: (receiver, eventData) =>
            {
                receiver.SetTarget(player);
            });
        }

        /// <summary>
        /// Each floor cell has a 1/60 chance of an enemy if it is far from portals, chests, actors
        /// including other enemies, and tombs.
        /// </summary>
        public void SpawnEnemies(GameObject parent, GameObject enemyPrefab)
        {
            // Earlier enemies are replaced, not added to.
            if (enemies != null)
            {
                UnityEngine.Object.Destroy(enemies);
            }

            enemies = new GameObject("Enemies");
            enemies.transform.SetParent(parent.transform);

            foreach (var cell in cells)
            {
                switch (cell.Type)
                {
                    case CellType.Floor:
                        // The 1-in-60 roll is checked first, so the four radius scans run only for
                        // cells that pass it.
                        if (Random.Range(0, 60) == 1 &&
                            !IsCellWithinRadiusOfCellType(cells, cell, CellType.Portal, 12) &&
                            !IsCellWithinRadiusOfCellType(objectCells, cell, CellType.Object, 4) &&
                            !IsCellWithinRadiusOfCellType(objectCells, cell, CellType.Actor, 3) &&
                            !IsCellWithinRadiusOfCellType(objectCells, cell, CellType.Mausoleum, 8))
                        {
                            var position = GetWorldPostionFromCell(cell);

                            var enemyGameObject =
                                UnityEngine.Object.Instantiate(enemyPrefab, position, Quaternion.Euler(0, Random.Range(0, 360), 0));
                            enemyGameObject.transform.SetParent(enemies.transform);

                            // Marking each enemy as an Actor makes cells later in the scan stay
                            // outside radius 3 of it, so no two enemies spawn within three cells
                            // of each other.
                            var objectCell = new Cell(cell.X, cell.Z);
                            objectCell.SetType(CellType.Actor);
                            objectCells[cell.X, cell.Z] = objectCell;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Places chests against walls greedily, in array order. A wall qualifies when no Object
        /// lies within radius 30 on objectCells and no Portal within radius 4 on the terrain grid.
        /// Each chest marks an Object, so the radius-30 test spaces chests widely. Only plain
        /// Straight and Corner walls take chests, so walls that ReplaceWallsWithLights turned into
        /// lamps are skipped.
        /// </summary>
        public void SpawnChests(GameObject parent, GameObject chestPrefab)
        {
            if (chests != null)
            {
                UnityEngine.Object.Destroy(chests);
            }

            chests = new GameObject("Chests");
            chests.transform.SetParent(parent.transform);

            foreach (var cell in cells)
            {
                switch (cell.Type)
                {
                    case CellType.Wall:
                        if (walls.TryGetValue(cell, out var wall) &&
                            !IsCellWithinRadiusOfCellType(objectCells, cell, CellType.Object, 30) &&
                            !IsCellWithinRadiusOfCellType(cells, cell, CellType.Portal, 4))
                        {
                            Cell objectCell;
                            Vector3 position;
                            GameObject chestGameObject;

                            switch (wall.Type)
                            {
                                case WallType.Straight:
                                    // A straight wall's chest stands on the cell the wall faces,
                                    // turned the same way, and that neighbour rather than the wall
                                    // cell is marked as Object.
                                    objectCell = GetCellWithRotationOffset(cell, wall.Rotation);
                                    objectCell.SetType(CellType.Object);
                                    objectCells[objectCell.X, objectCell.Z] = objectCell;
                                    position = GetWorldPostionFromCell(objectCell);
                                    chestGameObject =
                                        UnityEngine.Object.Instantiate(chestPrefab, position, Quaternion.Euler(0, wall.Rotation, 0));
                                    chestGameObject.transform.SetParent(chests.transform);
                                    break;

                                case WallType.Corner:
                                    // A corner's chest stays on the wall cell, turned 45 degrees
                                    // back from the corner's rotation.
                                    objectCell = new Cell(cell.X, cell.Z);
                                    objectCell.SetType(CellType.Object);
                                    objectCells[objectCell.X, objectCell.Z] = objectCell;
                                    position = GetWorldPostionFromCell(objectCell);
                                    chestGameObject =
                                        UnityEngine.Object.Instantiate(chestPrefab, position, Quaternion.Euler(0, wall.Rotation - 45, 0));
                                    // The shift runs after instantiation, so forward already
                                    // includes the -45 turn; the chest moves 0.55 units along that
                                    // direction.
                                    chestGameObject.transform.position = chestGameObject.transform.position + (chestGameObject.transform.forward * 0.55f);
                                    chestGameObject.transform.SetParent(chests.transform);

                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Instantiates the mausoleum prefab, unrotated, at each Mausoleum cell that AddMausoleums
        /// marked. CreateMesh separately merges tiles.mausoleum pieces at the same cells.
        /// </summary>
        public void SpawnMausoleums(GameObject parent, GameObject mausoleumPrefab)
        {
            if (mausoleums != null)
            {
                UnityEngine.Object.Destroy(mausoleums);
            }

            mausoleums = new GameObject("Mausoleums");
            mausoleums.transform.SetParent(parent.transform);

            foreach (var cell in objectCells)
            {
                switch (cell.Type)
                {
                    case CellType.Mausoleum:
                        var position = GetWorldPostionFromCell(cell);
                        var mausoleumGameObject =
                            UnityEngine.Object.Instantiate(mausoleumPrefab, position, Quaternion.identity);
                        mausoleumGameObject.transform.SetParent(mausoleums.transform);
                        break;
                }
            }
        }

        /// <summary>
        /// Marks mausoleum sites on objectCells greedily, in array order. A floor cell qualifies
        /// when every in-bounds cell within radius 8 is Floor and no earlier site lies within
        /// radius 20. Parts of the disc off the grid are not checked. CreateMesh, SpawnMausoleums
        /// and SpawnEnemies read these marks, so this must run before them.
        /// </summary>
        public void AddMausoleums()
        {
            foreach (var cell in cells)
            {
                switch (cell.Type)
                {
                    case CellType.Floor:
                        if (DoAllCellsWithinRadiusOfCellHaveCellType(cells, cell, CellType.Floor, 8) &&
                            !IsCellWithinRadiusOfCellType(objectCells, cell, CellType.Mausoleum, 20))
                        {
                            var objectCell = new Cell(cell.X, cell.Z);
                            objectCell.SetType(CellType.Mausoleum);
                            objectCells[objectCell.X, objectCell.Z] = objectCell;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reallocates the object layer at the current width, so Actor, Object and Mausoleum marks
        /// from the last level stop blocking spawns, and destroys the chest and mausoleum groups.
        /// Enemies, players and the level meshes are left in place.
        /// </summary>
        public void DestroyGameObjects()
        {
            objectCells = new Cell[width, width];

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    objectCells[x, z] = new Cell();
                }
            }

            if (chests != null)
            {
                UnityEngine.Object.Destroy(chests);
            }

            if (mausoleums != null)
            {
                UnityEngine.Object.Destroy(mausoleums);
            }
        }

        /// <summary>
        /// DestroyImmediate, unlike Destroy, removes the group at once, so players compares equal
        /// to null in the same frame and SpawnPlayers recreates both the group and the player.
        /// </summary>
        public void DestroyPlayers()
        {
            if (players != null)
            {
                UnityEngine.Object.DestroyImmediate(players);
            }
        }

        /// <summary>
        /// Hides the player without destroying it, so SpawnPlayers can reuse the same object.
        /// </summary>
        public void DisablePlayers()
        {
            if (players != null)
            {
                players.SetActive(false);
            }
        }

        public void DestroyEnemies()
        {
            if (enemies != null)
            {
                UnityEngine.Object.Destroy(enemies);
            }
        }

        /// <summary>
        /// Removes every enemy closer than range to any player. Both groups have to exist, because
        /// their transforms are read without null checks. Destroy is deferred, so removed enemies
        /// stay in the hierarchy until the frame ends.
        /// </summary>
        public void DestroyEnemiesWithinRange(float range)
        {
            foreach (Transform enemy in enemies.transform)
            {
                foreach (Transform player in players.transform)
                {
                    if (Vector3.Distance(enemy.position, player.transform.position) < range)
                    {
                        UnityEngine.Object.Destroy(enemy.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Types the cell as Wall and stores its piece. The earlier entry is removed first because
        /// Dictionary.Add throws on a duplicate key, which lets later passes replace a wall's
        /// piece.
        /// </summary>
        private void AddWall(Cell cell, WallType wallType, int rotation)
        {
            cell.SetType(CellType.Wall);
            walls.Remove(cell);
            walls.Add(cell, new Wall(wallType, rotation));
        }

        /// <summary>
        /// Draws four quarter pieces turned 0, 90, 180 and 270 degrees, each chosen by GetJuncType
        /// from the neighbour on that side: forward at +z, right at +x, backward at -z and left at
        /// -x. A neighbour off the grid yields None.
        /// </summary>
        private void CreateCrossJunctionMesh(GameObject parent, Vector3 position, Cell cell, Tiles tiles)
        {
            var junctionTypeForward = GetJuncType(new Cell(cell.X, cell.Z + 1), 0, WallType.CrossJunction);
            var junctionTypeRight = GetJuncType(new Cell(cell.X + 1, cell.Z), 90, WallType.CrossJunction);
            var junctionTypeBackward = GetJuncType(new Cell(cell.X, cell.Z - 1), 180, WallType.CrossJunction);
            var junctionTypeLeft = GetJuncType(new Cell(cell.X - 1, cell.Z), 270, WallType.CrossJunction);

            CreateJunctionMesh(parent, position, tiles, 0, junctionTypeForward);
            CreateJunctionMesh(parent, position, tiles, 90, junctionTypeRight);
            CreateJunctionMesh(parent, position, tiles, 180, junctionTypeBackward);
            CreateJunctionMesh(parent, position, tiles, 270, junctionTypeLeft);
        }

        /// <summary>
        /// WallCrossJuncMir reuses the plain junction prefab with x scale -1, which mirrors it.
        /// None, returned for off-grid neighbours and for cases GetJuncType does not match, gets
        /// the back piece, the same as WallCrossJuncBack.
        /// </summary>
        private void CreateJunctionMesh(GameObject parent, Vector3 position, Tiles tiles, int offsetRotation, JuncType junctionType)
        {
            GameObject junctionGameObject;

            switch (junctionType)
            {
                case JuncType.WallCrossJunc:
                    junctionGameObject = UnityEngine.Object.Instantiate(tiles.wallCrossJunc, position, Quaternion.Euler(0, offsetRotation, 0));
                    junctionGameObject.transform.SetParent(parent.transform);
                    break;
                case JuncType.WallCrossJuncMir:
                    junctionGameObject = UnityEngine.Object.Instantiate(tiles.wallCrossJunc, position, Quaternion.Euler(0, offsetRotation, 0));
                    junctionGameObject.transform.localScale = new Vector3(-1, 1, 1);
                    junctionGameObject.transform.SetParent(parent.transform);
                    break;
                case JuncType.WallCrossJuncDbl:
                    junctionGameObject = UnityEngine.Object.Instantiate(tiles.wallCrossJuncDbl, position, Quaternion.Euler(0, offsetRotation, 0));
                    junctionGameObject.transform.SetParent(parent.transform);
                    break;
                case JuncType.WallCrossJuncBack:
                case JuncType.None:
                    junctionGameObject = UnityEngine.Object.Instantiate(tiles.wallCrossJuncBack, position, Quaternion.Euler(0, offsetRotation, 0));
                    junctionGameObject.transform.SetParent(parent.transform);
                    break;
                case JuncType.WallCrossJuncBackDbl:
                    junctionGameObject = UnityEngine.Object.Instantiate(tiles.wallCrossJuncBackDbl, position, Quaternion.Euler(0, offsetRotation, 0));
                    junctionGameObject.transform.SetParent(parent.transform);
                    break;
            }
        }

        /// <summary>
        /// Instantiates a random element of gameObjects. The int Random.Range excludes its upper
        /// bound, so the index always falls inside the array, but an empty array throws. With
        /// hasRandomRotation set, the given rotation is replaced by a whole-degree yaw from 0 to
        /// 359.
        /// </summary>
        private GameObject CreateRandomObject(GameObject[] gameObjects, Vector3 position, bool hasRandomRotation = false, int rotation = 0)
        {
            var index = Random.Range(0, gameObjects.Length);

            if (hasRandomRotation)
            {
                rotation = Random.Range(0, 360);
            }

            return UnityEngine.Object.Instantiate(gameObjects[index], position, Quaternion.Euler(0, rotation, 0));
        }

        /// <summary>
        /// Returns a new cell at a diagonal neighbour chosen by the piece's rotation, carrying the
        /// type found there on the given grid: rotation 0 looks at (+1, -1), 90 at (-1, -1), 180 at
        /// (-1, +1) and 270 at (+1, +1). Positions off the grid get OutOfBounds. Example: a corner
        /// at (5, 5) with rotation 90 checks (4, 4).
        /// </summary>
        private Cell GetCellDiagonallyBehind(Cell[,] cells, Cell cell, Wall wall)
        {
            var cellDiagonallyBehind = new Cell();

            if (wall.Rotation == 0)
            {
                cellDiagonallyBehind = new Cell(cell.X + 1, cell.Z - 1, 5);
            }
            else if (wall.Rotation == 90)
            {
                cellDiagonallyBehind = new Cell(cell.X - 1, cell.Z - 1, 9);

            }
            else if (wall.Rotation == 180)
            {
                cellDiagonallyBehind = new Cell(cell.X - 1, cell.Z + 1, 7);

            }
            else if (wall.Rotation == 270)
            {
                cellDiagonallyBehind = new Cell(cell.X + 1, cell.Z + 1, 3);

            }

            if (cellDiagonallyBehind.X >= 0 && cellDiagonallyBehind.X < Width && cellDiagonallyBehind.Z >= 0 && cellDiagonallyBehind.Z < Width)
            {
                cellDiagonallyBehind.SetType(cells[cellDiagonallyBehind.X, cellDiagonallyBehind.Z].Type);
            }
            else
            {
                cellDiagonallyBehind.SetType(CellType.OutOfBounds);
            }

            return cellDiagonallyBehind;
        }

        /// <summary>
        /// True when every in-bounds cell in the disc, centre included, has cellType. Cells off the
        /// grid are skipped rather than failing the test, and the scan stops at the first mismatch.
        /// </summary>
        private bool DoAllCellsWithinRadiusOfCellHaveCellType(Cell[,] cells, Cell cell, CellType cellType, int radius)
        {
            for (var x = -radius; x <= radius; x++)
            {
                for (var z = -radius; z <= radius; z++)
                {
                    if (x * x + z * z <= radius * radius)
                    {
                        if (cell.X + x >= 0 && cell.X + x < Width && cell.Z + z >= 0 && cell.Z + z < Width)
                        {
                            if (cells[cell.X + x, cell.Z + z].Type != cellType)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects cells of cellType in a disc of the given radius around cell, centre included,
        /// clipped to the grid. Example: radius 3 covers 7 offsets at x = 0, 5 at each of x = ±1
        /// and x = ±2, and 1 at each of x = ±3, 29 in all.
        /// </summary>
        private List<Cell> GetCellsWithinRadiusOfCell(Cell[,] cells, Cell cell, CellType cellType, int radius)
        {
            var neighbourCells = new List<Cell>();

            for (var x = -radius; x <= radius; x++)
            {
                for (var z = -radius; z <= radius; z++)
                {
                    if (x * x + z * z <= radius * radius)
                    {
                        if (cell.X + x >= 0 && cell.X + x < Width && cell.Z + z >= 0 && cell.Z + z < Width)
                        {
                            // A new Cell built from the grid cell's type and coordinates is
                            // stored, so list entries are separate objects from the grid's.
                            var nCell = new Cell(cells[cell.X + x, cell.Z + z].Type, cell.X + x, cell.Z + z);

                            if (nCell.Type == cellType && !neighbourCells.Contains(nCell))
                            {
                                neighbourCells.Add(nCell);
                            }
                        }
                    }
                }
            }

            return neighbourCells;
        }

        /// <summary>
        /// True when at least one cell of cellType lies in the disc. The centre counts, so a cell
        /// that already has that type always reports itself.
        /// </summary>
        private bool IsCellWithinRadiusOfCellType(Cell[,] cells, Cell cell, CellType cellType, int radius)
        {
            if (GetCellsWithinRadiusOfCell(cells, cell, cellType, radius).Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The local list hides the walls field, so the lookup goes through this.walls. Cells
        /// without an entry are skipped.
        /// </summary>
        private List<Wall> GetWallsInCells(List<Cell> cells)
        {
            var walls = new List<Wall>();

            foreach (var cell in cells)
            {
                if (this.walls.TryGetValue(cell, out var wall))
                {
                    walls.Add(wall);
                }
            }

            return walls;
        }

        /// <summary>
        /// Builds a grid of the same size from each cell's Clone. Passes read from it while they
        /// write to cells. Every slot of cells has to be filled, because Clone is called on each
        /// one.
        /// </summary>
        private Cell[,] GetClonedCells()
        {
            var clonedCells = new Cell[width, width];

            for (var x = 0; x < width; x++)
            {
                for (var z = 0; z < width; z++)
                {
                    clonedCells[x, z] = (Cell)cells[x, z].Clone();
                }
            }

            return clonedCells;
        }

        /// <summary>
        /// Chooses the quarter piece for one side of a cross junction; cell is the neighbour on
        /// that side and rotation is the side's direction. A Portal gives the plain junction, Floor
        /// the double back piece, and Empty or OutOfBounds the back piece; off-grid positions and
        /// other types give None. Wall neighbours are matched by piece and rotation. Example on the
        /// right side, rotation 90: a straight wall at 180 equals (90 + 90) % 360 and gives
        /// WallCrossJunc, one at 0 equals (270 + 90) % 360 and gives WallCrossJuncMir, and any
        /// other rotation gives WallCrossJuncBack.
        /// </summary>
        private JuncType GetJuncType(Cell cell, int rotation, WallType wallType, bool isCrossJunction = false)
        {
            var junctionType = JuncType.None;

            if (cell.X >= 0 && cell.X < Width && cell.Z >= 0 && cell.Z < Width)
            {
                switch (cells[cell.X, cell.Z].Type)
                {
                    case CellType.Portal:
                        junctionType = JuncType.WallCrossJunc;
                        break;
                    case CellType.Wall:
                        if (walls.TryGetValue(cells[cell.X, cell.Z], out var nWall))
                        {
                            switch (nWall.Type)
                            {
                                case WallType.StraightLamp:
                                case WallType.Straight:
                                    // Lamp variants are matched like their plain pieces, because
                                    // ReplaceWallsWithLights only changes the type.
                                    if (nWall.Rotation == (90 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJunc;
                                    }
                                    else if (nWall.Rotation == (270 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJuncMir;
                                    }
                                    else
                                    {
                                        junctionType = JuncType.WallCrossJuncBack;
                                    }
                                    break;

                                case WallType.CornerLamp:
                                case WallType.Corner:
                                    if (nWall.Rotation == (0 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJuncMir;
                                    }
                                    else if (nWall.Rotation == (90 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJunc;
                                    }
                                    else
                                    {
                                        junctionType = JuncType.WallCrossJuncBack;
                                    }
                                    break;

                                case WallType.InsideCorner:
                                    if (nWall.Rotation == (180 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJunc;
                                    }
                                    else if (nWall.Rotation == (270 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJuncMir;
                                    }
                                    else
                                    {
                                        junctionType = JuncType.WallCrossJuncBack;
                                    }
                                    break;

                                // A CornerDbl at any other rotation leaves None, which
                                // CreateJunctionMesh draws as the back piece.
                                case WallType.CornerDbl:
                                    if (nWall.Rotation == (0 + rotation) % 360 ||
                                        nWall.Rotation == (90 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJuncDbl;
                                    }
                                    break;

                                case WallType.StraightDbl:
                                    junctionType = JuncType.WallCrossJuncDbl;
                                    break;

                                case WallType.CrossJunction:
                                    // isCrossJunction marks a nested call, so a junction met from
                                    // a neighbouring junction resolves to the back piece and the
                                    // recursion stops after one level.
                                    if (isCrossJunction)
                                    {
                                        junctionType = JuncType.WallCrossJuncBack;
                                    }
                                    else
                                    {
                                        var junctionTypeOne = JuncType.None;
                                        var junctionTypeTwo = JuncType.None;

                                        // For a neighbouring junction, this looks at that
                                        // junction's two sides across this one. Forward and
                                        // backward sides check its +x and -x neighbours; right and
                                        // left sides check its -z and +z neighbours.
                                        switch (rotation)
                                        {
                                            case 0:
                                            case 180:
                                                junctionTypeOne = GetJuncType(new Cell(cell.X + 1, cell.Z), 90, wallType, true);
                                                junctionTypeTwo = GetJuncType(new Cell(cell.X - 1, cell.Z), 270, wallType, true);
                                                break;
                                            case 90:
                                            case 270:
                                                junctionTypeOne = GetJuncType(new Cell(cell.X, cell.Z - 1), 180, wallType, true);
                                                junctionTypeTwo = GetJuncType(new Cell(cell.X, cell.Z + 1), 0, wallType, true);
                                                break;
                                        }

                                        // Merges the two side results. Equal plain, mirrored or
                                        // back results keep that type, and two double results give
                                        // WallCrossJuncDbl. Mixed pairs pick through
                                        // GetJuncTypeFromRot: the first choice for rotations 0 and
                                        // 90, the second for 180 and 270. Example: WallCrossJunc
                                        // with WallCrossJuncBack gives WallCrossJunc on the
                                        // forward side (0) and WallCrossJuncBack on the backward
                                        // side (180). A None on either side leaves None.
                                        switch (junctionTypeOne)
                                        {
                                            case JuncType.WallCrossJunc:
                                                switch (junctionTypeTwo)
                                                {
                                                    case JuncType.WallCrossJunc:
                                                        junctionType = JuncType.WallCrossJunc;
                                                        break;
                                                    case JuncType.WallCrossJuncMir:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncDbl, JuncType.WallCrossJuncBack);
                                                        break;
                                                    case JuncType.WallCrossJuncDbl:
                                                    case JuncType.WallCrossJuncBackDbl:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncDbl, JuncType.WallCrossJunc);
                                                        break;
                                                    case JuncType.WallCrossJuncBack:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJunc, JuncType.WallCrossJuncBack);
                                                        break;
                                                }
                                                break;
                                            case JuncType.WallCrossJuncMir:
                                                switch (junctionTypeTwo)
                                                {
                                                    case JuncType.WallCrossJunc:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncBack, JuncType.WallCrossJuncDbl);
                                                        break;
                                                    case JuncType.WallCrossJuncMir:
                                                        junctionType = JuncType.WallCrossJuncMir;
                                                        break;
                                                    case JuncType.WallCrossJuncDbl:
                                                    case JuncType.WallCrossJuncBackDbl:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncMir, JuncType.WallCrossJuncDbl);
                                                        break;
                                                    case JuncType.WallCrossJuncBack:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncBack, JuncType.WallCrossJuncMir);
                                                        break;
                                                }
                                                break;
                                            case JuncType.WallCrossJuncDbl:
                                            case JuncType.WallCrossJuncBackDbl:
                                                switch (junctionTypeTwo)
                                                {
                                                    case JuncType.WallCrossJunc:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJunc, JuncType.WallCrossJuncDbl);
                                                        break;
                                                    case JuncType.WallCrossJuncMir:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncDbl, JuncType.WallCrossJuncMir);
                                                        break;
                                                    case JuncType.WallCrossJuncDbl:
                                                    case JuncType.WallCrossJuncBackDbl:
                                                        junctionType = JuncType.WallCrossJuncDbl;
                                                        break;
                                                    case JuncType.WallCrossJuncBack:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJunc, JuncType.WallCrossJuncMir);
                                                        break;
                                                }
                                                break;
                                            case JuncType.WallCrossJuncBack:
                                                switch (junctionTypeTwo)
                                                {
                                                    case JuncType.WallCrossJunc:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncBack, JuncType.WallCrossJunc);
                                                        break;
                                                    case JuncType.WallCrossJuncMir:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncMir, JuncType.WallCrossJuncBack);
                                                        break;
                                                    case JuncType.WallCrossJuncDbl:
                                                    case JuncType.WallCrossJuncBackDbl:
                                                        junctionType = GetJuncTypeFromRot(rotation, JuncType.WallCrossJuncMir, JuncType.WallCrossJunc);
                                                        break;
                                                    case JuncType.WallCrossJuncBack:
                                                        junctionType = JuncType.WallCrossJuncBack;
                                                        break;
                                                }
                                                break;
                                        }
                                    }
                                    break;
                                case WallType.Enclosed:
                                    // An Enclosed neighbour at this side's rotation gives the
                                    // double piece; any other rotation gives the back piece.
                                    if (nWall.Rotation == (0 + rotation) % 360)
                                    {
                                        junctionType = JuncType.WallCrossJuncDbl;
                                    }
                                    else
                                    {
                                        junctionType = JuncType.WallCrossJuncBack;
                                    }
                                    break;
                            }
                        }
                        break;

                    // Floor beside the junction on this side gets the double-sided back piece.
                    case CellType.Floor:
                        junctionType = JuncType.WallCrossJuncBackDbl;
                        break;

                    case CellType.Empty:
                    case CellType.OutOfBounds:
                        junctionType = JuncType.WallCrossJuncBack;
                        break;
                }
            }

            return junctionType;
        }

        /// <summary>
        /// Returns the first choice for rotations 0 and 90 and the second for 180 and 270. Any
        /// other value gives None.
        /// </summary>
        private JuncType GetJuncTypeFromRot(int rotation, JuncType junctionTypeOne, JuncType junctionTypeTwo)
        {
            var junctionType = JuncType.None;

            switch (rotation)
            {
                case 0:
                case 90:
                    junctionType = junctionTypeOne;
                    break;
                case 180:
                case 270:
                    junctionType = junctionTypeTwo;
                    break;
            }

            return junctionType;
        }
    }
}
