using System;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// A portal wall: its kind, the rotation it faces and the seed of the level it leads to.
    /// </summary>
    public class Portal : ICloneable
    {
        public Portal(PortalType portalType, int rotation, float seed)
        {
            PortalType = portalType;
            Rotation = rotation;
            Seed = seed;
        }

        public PortalType PortalType { get; private set; }

        public int Rotation { get; private set; }

        public float Seed { get; private set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
