/*
 * Resets an actor's health; Health implements it by refilling to maxHealth.
 */
namespace UnityFramework.GameObj.Actors
{
    public interface IHealth
    {
        void ResetBehaviour();
    }
}
