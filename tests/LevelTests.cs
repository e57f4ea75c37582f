/*
 * Checks a finished first level against the rules that later parts of the game depend on: walls
 * around every floor edge, where the entrance and exit sit, and how far apart lamps and chests
 * are. xunit builds one FirstLevel for the class and passes it to each test. Every test therefore
 * reads the same map, so none may change it.
 */
using System.Linq;
using Assets.Scripts.Terrain;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One first level, built by the start component, read by each test.
    /// </summary>
    public class FirstLevel
    {
        /// <summary>
        /// Built once, when xunit first creates the fixture, by running the start component's Start
        /// on a fresh scene.
        /// </summary>
        public MapGenerator Generator { get; } = Level.Start();
    }

    /// <summary>
    /// The parts of a whole level that later parts rest on.
    /// </summary>
    public class LevelTests : IClassFixture<FirstLevel>
    {
        private readonly Map map;

        public LevelTests(FirstLevel level)
        {
            // Every test reads this one shared map, so a test that changed it would affect the
            // tests that run after it.
            map = level.Generator.Map;
        }

        [Fact]
        public void EveryEmptyCellBesideFloorIsAWallFacingIt()
        {
            var walls = Level.Walls(map);

            // No empty cell may touch floor in the four main directions. Every Wall cell needs an
            // entry in the private walls table, and each straight wall's rotation must point at a
            // floor cell.
            Assert.DoesNotContain(Level.CellsOfType(map, CellType.Empty), cell => Tools.GetNeumannNeighbourhood(map, map.Cells, cell, CellType.Floor).Count > 0);
            Assert.All(Level.CellsOfType(map, CellType.Wall), cell => Assert.True(walls.ContainsKey(cell)));
            Assert.All(
                walls.Where(wall => wall.Value.Type == WallType.Straight),
                wall => Assert.Equal(CellType.Floor, map.GetCell(map.GetCellWithRotationOffset(wall.Key, wall.Value.Rotation)).Type));
        }

        [Fact]
        public void EntranceAndExitLieOnStraightWallsApart()
        {
            // The exit is found through the position of its spawned portal object, and the
            // entrance is then the one other Portal cell.
            var exit = map.GetCellFromWorldPosition(Level.Children(map.gameObjects).Single(child => child.name == "portalDown(Clone)").transform.position);
            var entrance = Level.CellsOfType(map, CellType.Portal).Single(cell => !cell.Equals(exit));
            var walls = Level.Walls(map);

            // Rotation 180 faces the cell at z − 1 and rotation 0 faces the cell at z + 1, so the
            // two portals face their floor in opposite directions.
            Assert.Equal((WallType.Straight, 180), (walls[exit].Type, walls[exit].Rotation));
            Assert.Equal((WallType.Straight, 0), (walls[entrance].Type, walls[entrance].Rotation));
            Assert.Equal(CellType.Floor, map.GetCell(map.GetCellWithRotationOffset(exit, 180)).Type);
            // A squared distance above 9 puts the portals more than three cells apart.
            Assert.True(Level.DistanceSquared(entrance, exit) > 9);
        }

        [Fact]
        public void LampsStandOnStraightAndCornerWallsApart()
        {
            var lamps = Level.Walls(map).Where(wall => wall.Value.Type == WallType.StraightLamp || wall.Value.Type == WallType.CornerLamp).Select(wall => wall.Key).ToList();

            Assert.NotEmpty(lamps);
            // 100 is 10 squared, so lamps must stand more than ten cells from each other.
            Level.AssertApart(lamps, lamps, 100);
        }

        [Fact]
        public void GameObjectsHoldTheExitAndALampForEachLampWall()
        {
            var names = Level.Children(map.gameObjects).Select(child => child.name).ToList();
            var lampWalls = Level.Walls(map).Values.Count(wall => wall.Type == WallType.StraightLamp || wall.Type == WallType.CornerLamp);

            // On the first level only the down portal is spawned as an object, and each lamp wall
            // gets exactly one lamp object.
            Assert.Single(names, "portalDown(Clone)");
            Assert.DoesNotContain("portalUp(Clone)", names);
            Assert.Equal(lampWalls, names.Count(name => name.EndsWith("Lamp(Clone)")));
        }

        [Fact]
        public void ChestsStandAtStraightAndCornerWallsApart()
        {
            var chests = Level.CellsOf(map, map.chests);
            var walls = Level.Walls(map);

            Assert.NotEmpty(chests);
            Assert.All(chests, chest => Assert.True(chest.Type == CellType.Floor || walls[chest].Type == WallType.Corner));
            // 841 is 29 squared, so chests stand more than 29 cells apart, and more than three
            // cells from either portal.
            Level.AssertApart(chests, chests, 841);
            Level.AssertApart(chests, Level.CellsOfType(map, CellType.Portal), 9);
        }
    }
}
