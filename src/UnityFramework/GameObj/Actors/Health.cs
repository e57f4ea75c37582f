using UnityEngine;

namespace UnityFramework.GameObj.Actors
{
    public class Health : MonoBehaviour, IHealth
    {
        public float maxHealth = 100;
        public float health = 100;

        /// <summary>
        /// Puts the actor's health back to full.
        /// </summary>
        public void ResetBehaviour()
        {
            health = maxHealth;
        }
    }
}
