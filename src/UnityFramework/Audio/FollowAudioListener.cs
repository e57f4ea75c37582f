using UnityEngine;

namespace UnityFramework.Audio
{
    /// <summary>
    /// Keeps the audio listener on its target, after the target has moved each frame. The
    /// listener is its own object, so that this component may sit above the level it hears.
    /// </summary>
    public class FollowAudioListener : MonoBehaviour, IAudioListener
    {
        public Transform listenerTransform;
        private GameObject target;

        public void SetTarget(GameObject target)
        {
            this.target = target;
        }

        public void LateUpdate()
        {
            if (target != null)
            {
                listenerTransform.position = target.transform.position;
            }
        }
    }
}
