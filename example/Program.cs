// Runs the game as the engine would: builds the scene, calls Start, runs a frame and prints the
// level; then walks the player into the exit and back through the new level's entrance.
using System;
using System.Linq;
using Assets.Scripts.Terrain;
using Example;
using UnityEngine;
using UnityFramework.Rendering;

var generator = Scene.Build();
var root = generator.transform.parent.gameObject;

generator.Start();
Scene.Frame(root);
Print("First level");

WalkInto("portalDown");
Print("Through the exit");

WalkInto("portalUp");
Print("Back through the entrance");

void WalkInto(string portal)
{
    var map = generator.Map;
    map.player.transform.position = map.gameObjects.transform.Cast<Transform>().First(child => child.gameObject.name.StartsWith(portal)).position;
    Scene.Frame(root);
}

void Print(string title)
{
    var map = generator.Map;
    var player = map.player.transform;
    var cell = map.GetCellFromWorldPosition(player.position);

    Console.WriteLine($"{title}: seed {generator.Seed} (start seed {map.startSeed})");

    foreach (Transform child in generator.transform)
    {
        Console.WriteLine($"  {child.gameObject.name}: {child.childCount} children");
    }

    Console.WriteLine($"  player: cell ({cell.X}, {cell.Z}) {cell.Type}, position {player.position}, facing {player.forward}");
    Console.WriteLine($"  camera: {root.GetComponent<FollowCamera>().cameraTransform.position}");
    Console.WriteLine($"  minimap: {map.miniMapMesh.GetComponent<MeshFilter>().mesh.triangles.Length / 3} triangles");
}
