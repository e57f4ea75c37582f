/*
 * Whether a Portal is its level's entrance or its exit.
 */
namespace Assets.Scripts.Terrain
{
    public enum PortalType
    {
        Entrance,
        Exit
    }
}
