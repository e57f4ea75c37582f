namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// The piece a wall cell is drawn with, and its rotation in degrees: 0 faces +z.
    /// </summary>
    public class Wall
    {
        public Wall(WallType type, int rotation)
        {
            Type = type;
            Rotation = rotation;
        }

        public WallType Type { get; private set; }

        public int Rotation { get; private set; }

        public void SetType(WallType type)
        {
            Type = type;
        }
    }
}
