// The engine's part, which Unity does in the game: builds the scene with blank placeholder art and
// runs frames, calling Update and then LateUpdate on each active MonoBehaviour.
using System.Reflection;
using Assets.Scripts.Terrain;
using UnityEngine;
using UnityFramework.Audio;
using UnityFramework.GameObj.Actors;
using UnityFramework.Rendering;

namespace Example
{
    public static class Scene
    {
        /// <summary>
        /// A root holding the camera and audio listener components, which move its Camera and
        /// AudioListener children, and the start component on its Level child. Every tile and
        /// prefab is an empty object but the floor tile, a flat unit quad; the player and enemy
        /// carry Health and MeshEffects.
        /// </summary>
        public static MapGenerator Build()
        {
            var root = new GameObject("Root");
            root.AddComponent<FollowCamera>().cameraTransform = Child(root, "Camera").transform;
            root.AddComponent<FollowAudioListener>().listenerTransform = Child(root, "AudioListener").transform;

            var generator = Child(root, "Level").AddComponent<MapGenerator>();
            generator.tiles = new Tiles();

            foreach (var field in typeof(Tiles).GetFields())
            {
                field.SetValue(generator.tiles, field.FieldType == typeof(GameObject) ? new GameObject(field.Name) : new[] { new GameObject(field.Name) });
            }

            generator.tiles.floor = new GameObject("floor");
            generator.tiles.floor.AddComponent<MeshFilter>().mesh = new UnityEngine.Mesh
            {
                vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 }
            };
            generator.tiles.floor.AddComponent<MeshRenderer>();
            generator.playerPrefab = Actor("Player");
            generator.enemyPrefab = Actor("Enemy");
            generator.chestPrefab = new GameObject("Chest");
            generator.mausoleumPrefab = new GameObject("Mausoleum");

            return generator;
        }

        public static void Frame(GameObject root)
        {
            Call(root, "Update");
            Call(root, "LateUpdate");
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);

            return child;
        }

        private static GameObject Actor(string name)
        {
            var actor = new GameObject(name);
            actor.AddComponent<Health>();
            actor.AddComponent<MeshEffects>();

            return actor;
        }

        private static void Call(GameObject root, string method)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>())
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new System.Type[0], null)?.Invoke(behaviour, null);
            }
        }
    }
}
