/*
 * Resets an actor's mesh effects; MeshEffects restores the materials Awake saved.
 */
namespace UnityFramework.Rendering
{
    public interface IMeshEffects
    {
        void ResetBehaviour();
    }
}
