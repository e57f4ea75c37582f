using System.Linq;
using UnityEngine;

namespace UnityFramework.Rendering
{
    public class MeshEffects : MonoBehaviour, IMeshEffects
    {
        private MeshRenderer[] renderers;
        private Material[] materials;

        /// <summary>
        /// Remembers the actor's renderers and their own materials.
        /// </summary>
        public void Awake()
        {
            renderers = gameObject.GetComponentsInChildren<MeshRenderer>(true);
            materials = renderers.Select(meshRenderer => meshRenderer.material).ToArray();
        }

        /// <summary>
        /// Returns the actor's renderers to their own materials.
        /// </summary>
        public void ResetBehaviour()
        {
            for (var i = 0; i < renderers.Length; i++)
            {
                renderers[i].material = materials[i];
            }
        }
    }
}
