/*
 * The kind of piece a wall cell is drawn with, held in Wall.Type.
 */
namespace Assets.Scripts.Terrain
{
    public enum WallType
    {
        Straight,
        StraightLamp,
        StraightDbl,
        Corner,
        CornerLamp,
        CornerDbl,
        InsideCorner,
        InsideCornerDbl,
        Enclosed,
        CrossJunction
    }
}
