/*
 * Runs the game as the engine would, through the start component's Start and Update. Checks the
 * first level, travel through the portals, respawning the player together with the camera and
 * audio listener that follow it, and where enemies are placed and how they are removed. Each test
 * builds its own scene; only the process-wide navmesh and random source are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Terrain;
using Example;
using UnityEngine;
using UnityFramework.Audio;
using UnityFramework.GameObj.Actors;
using UnityFramework.Rendering;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The game through its start component, as the engine runs it.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheFirstLevel()
        {
            var map = Level.Start().Map;
            var player = map.player.transform.position;
            // The entrance is the cell behind the player, one step at rotation 180 from the
            // player's cell, and the blocked wall portal piece must stand there.
            var entrance = map.GetWorldPostionFromCell(map.GetCellWithRotationOffset(map.GetCellFromWorldPosition(player), 180));
            var floor = Level.Children(map.mesh).Single(piece => piece.name == "CombinedMesh").GetComponent<MeshFilter>().mesh;

            Assert.Equal(CellType.Floor, map.GetCellFromWorldPosition(player).Type);
            Assert.Contains(Level.Children(map.mesh), piece => piece.name == "wallPortalBlocked(Clone)" && piece.transform.position.Equals(entrance));
            // Some floor triangle must have its centroid within half a unit of the player in x and
            // z, so the player stands over the built floor mesh.
            Assert.Contains(floor.triangles.Select(index => floor.vertices[index]).Chunk(3), triangle =>
                Math.Abs((triangle.Sum(vertex => vertex.x) / 3) - player.x) < 0.5 && Math.Abs((triangle.Sum(vertex => vertex.z) / 3) - player.z) < 0.5);
            Assert.NotEmpty(Level.CellsOfType(map, CellType.Floor));
            Assert.NotEmpty(Level.CellsOfType(map, CellType.Wall));
            // Exactly two portal cells exist: the entrance and the exit.
            Assert.Equal(2, Level.CellsOfType(map, CellType.Portal).Count);
            Assert.True(Level.Triangles(map.miniMapMesh) > 0);
            Assert.Single(Level.Children(map.players));
            Assert.NotEmpty(Level.Children(map.chests));
            Assert.NotEmpty(Level.Children(map.enemies));
            Assert.NotEmpty(Level.Children(map.mausoleums));
        }

        [Fact]
        public void PortalsLeadToANewLevelAndBack()
        {
            var generator = Level.Start();
            var map = generator.Map;
            var player = map.player.transform;
            var firstSeed = generator.Seed;
            var exit = Portal(map, "portalDown");

            // Standing on the exit and running one Update moves to a new seed. The player comes
            // out one unit in +z from the new level's up portal, facing +z, checked to three
            // decimal places.
            player.position = exit;
            generator.Update();
            var entrance = Portal(map, "portalUp");

            Assert.NotEqual(firstSeed, generator.Seed);
            Assert.Equal(entrance + Vector3.forward, player.position);
            Assert.Equal(1, player.forward.z, 3);

            // Going back up restores the first seed and rebuilds the exit at the same place. The
            // player is placed one unit in −z from it, facing −z.
            player.position = entrance;
            generator.Update();

            Assert.Equal(firstSeed, generator.Seed);
            Assert.Equal(exit, Portal(map, "portalDown"));
            Assert.Equal(exit - Vector3.forward, player.position);
            Assert.Equal(-1, player.forward.z, 3);
        }

        [Fact]
        public void SpawnPlayersResetsThePlayerWhomTheCameraAndListenerFollow()
        {
            var generator = Scene.Build();
            var root = generator.transform.parent.gameObject;
            // The prefab gets its own material before Start, so the test can see the respawn
            // restore it.
            var ownLook = new Material();
            generator.playerPrefab.AddComponent<MeshRenderer>().material = ownLook;
            generator.Start();
            var map = generator.Map;
            var player = map.player;
            // Health and material are changed and the players are disabled, so SpawnPlayers has
            // something to reset.
            player.GetComponent<Health>().health = 1;
            player.GetComponent<MeshRenderer>().material = new Material();
            map.DisablePlayers();

            Assert.False(map.players.activeSelf);

            map.SpawnPlayers(generator.gameObject, generator.playerPrefab);
            // Runs one frame on the root, so the follow components update their transforms.
            Scene.Frame(root);

            // The same player object comes back, active, with health 100 and the prefab's
            // material. The camera sits at the player's position plus its offset, and the listener
            // sits at the player's position.
            Assert.Same(player, map.player);
            Assert.True(map.players.activeSelf);
            Assert.Equal(100, player.GetComponent<Health>().health);
            Assert.Same(ownLook, player.GetComponent<MeshRenderer>().material);
            Assert.Equal(player.transform.position + root.GetComponent<FollowCamera>().offset, root.GetComponent<FollowCamera>().cameraTransform.position);
            Assert.Equal(player.transform.position, root.GetComponent<FollowAudioListener>().listenerTransform.position);

            map.DestroyPlayers();

            Assert.True(map.players == null);
        }

        [Fact]
        public void EnemiesKeepAwayAndGoNearAPlayer()
        {
            var generator = Level.Start();
            var map = generator.Map;
            var enemies = Level.CellsOf(map, map.enemies);
            var chests = Level.CellsOf(map, map.chests);
            var spawn = map.GetCellFromWorldPosition(map.player.transform.position);

            Assert.All(enemies, enemy => Assert.Equal(CellType.Floor, enemy.Type));
            // Enemies stand on floor, more than 3 cells from the spawn, more than 12 from the
            // portals, more than 4 from chests and more than 8 from tombs. These are the roots of
            // 9, 144, 16 and 64.
            Level.AssertApart(enemies, new List<Cell> { spawn }, 9);
            Level.AssertApart(enemies, Level.CellsOfType(map, CellType.Portal), 144);
            Level.AssertApart(enemies, chests, 16);
            Level.AssertApart(enemies, Level.CellsOf(map, map.mausoleums), 64);

            // Moving the player onto the first enemy and destroying within range 1 must remove
            // exactly one enemy. childCount drops at once because Destroy here detaches the object
            // from its parent.
            map.player.transform.position = map.enemies.transform.Cast<Transform>().First().position;
            map.DestroyEnemiesWithinRange(1);

            Assert.Equal(enemies.Count - 1, map.enemies.transform.childCount);

            map.DestroyEnemies();

            Assert.True(map.enemies == null);
        }

        private static Vector3 Portal(Map map, string name)
        {
            // The name is matched by prefix, so it also covers the (Clone) suffix that the spawned
            // copy carries.
            return Level.Children(map.gameObjects).Single(child => child.name.StartsWith(name)).transform.position;
        }
    }
}
