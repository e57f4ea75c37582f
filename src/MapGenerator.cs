/*
 * Start creates one Map, takes a first seed from GetNextSeed at the origin and builds a level;
 * Update rebuilds whenever the player's cell is a portal, with a seed taken from that position.
 * Both go through BuildLevel: cell passes on the Map, then meshes, objects and actors under this
 * object. Update reads Map and Seed, which only Start first sets, so Start must run before any
 * Update.
 */
using UnityEngine;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// Builds the first level on Start and, each frame, takes the player through the portal it
    /// stands in to the level behind it. The level is built under this object.
    /// </summary>
    public class MapGenerator : MonoBehaviour
    {
        public int width = 100;
        public float fillPercent = 50;
        public int smoothingSteps = 5;
        public int emptyToFloorConversion = 4;
        public int floorToEmptyConversion = 4;
        public int centreRadius = 9;
        public int pocketSize = 20;
        public Tiles tiles;
        public Material mapMeshMaterial;
        public Material mapDecorationMaterial;
        public Material miniMapMaterial;
        public GameObject playerPrefab;
        public GameObject enemyPrefab;
        public GameObject chestPrefab;
        public GameObject mausoleumPrefab;

        public Map Map { get; private set; }

        public float Seed { get; private set; }

        public void Start()
        {
            // Update rebuilds into this same Map rather than creating a new one.
            Map = new Map(width);
            Seed = Map.GetNextSeed(Vector3.zero);
            BuildLevel(0);
        }

        public void Update()
        {
            var position = Map.player.transform.position;

            if (Map.GetCellFromWorldPosition(position).Type == CellType.Portal)
            {
                // The level being left passes its seed to AddPortals; the first level passes 0
                // instead.
                var previousSeed = Seed;
                Seed = Map.GetNextSeed(position);
                // The old level's players, enemies and objects go before BuildLevel makes the new
                // ones under this same object.
                Map.DisablePlayers();
                Map.DestroyEnemies();
                Map.DestroyGameObjects();
                BuildLevel(previousSeed);
            }
        }

        private void BuildLevel(float previousSeed)
        {
            Map.FillCellsWithPerlinNoise(Seed, fillPercent);

            // With smoothingSteps at 0 or below, the noise fill is used unsmoothed.
            for (var i = 0; i < smoothingSteps; i++)
            {
                Map.SmoothCells(emptyToFloorConversion, floorToEmptyConversion);
            }

            Map.SpawnFloorTilesInCentreOfMap(centreRadius);
            Map.RemoveUnconnectedFloorsAndReturnBiggestFloorCount();
            Map.ReplaceEmptysWithFloors(pocketSize);
            Map.ClearWalls();
            Map.AddSurroundingWalls();
            Map.AddPortals(Seed, previousSeed);
            Map.ReplaceWallsWithLights();
            Map.AddMausoleums();
            Map.CreateMesh(gameObject, tiles, mapMeshMaterial);
            Map.CreateMiniMapMesh(gameObject, miniMapMaterial);
            Map.CreateFloorDecorationMesh(gameObject, tiles, mapDecorationMaterial);
            Map.CreateGameObjects(gameObject, tiles);
            Map.SpawnPlayers(gameObject, playerPrefab);
            Map.SpawnMausoleums(gameObject, mausoleumPrefab);
            Map.SpawnChests(gameObject, chestPrefab);
            Map.SpawnEnemies(gameObject, enemyPrefab);
        }
    }
}
