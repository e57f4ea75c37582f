/*
 * Lets a camera component be given the object to follow; FollowCamera does.
 */
using UnityEngine;

namespace UnityFramework.Rendering
{
    public interface ICamera
    {
        void SetTarget(GameObject target);
    }
}
