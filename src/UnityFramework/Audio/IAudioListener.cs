/*
 * Lets a listener component be given the object to follow; FollowAudioListener does.
 */
using UnityEngine;

namespace UnityFramework.Audio
{
    public interface IAudioListener
    {
        void SetTarget(GameObject target);
    }
}
