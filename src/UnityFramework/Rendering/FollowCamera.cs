using UnityEngine;

namespace UnityFramework.Rendering
{
    /// <summary>
    /// Keeps the camera at offset from its target, after the target has moved each frame. The
    /// camera is its own object, so that this component may sit above the level it watches.
    /// </summary>
    public class FollowCamera : MonoBehaviour, ICamera
    {
        public Transform cameraTransform;
        public Vector3 offset = new Vector3(0, 12, -8);
        private GameObject target;

        public void SetTarget(GameObject target)
        {
            this.target = target;
        }

        public void LateUpdate()
        {
            if (target != null)
            {
                cameraTransform.position = target.transform.position + offset;
            }
        }
    }
}
