/*
 * The kind of a grid cell; Tools treats off-grid cells as Empty.
 */
namespace Assets.Scripts.Terrain
{
    public enum CellType
    {
        Empty,
        Floor,
        Wall,
        Portal,
        Fill,
        OutOfBounds,
        Object,
        Actor,
        Mausoleum
    }
}
