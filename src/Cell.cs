using System;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// One grid cell. Equal and hashed by X and Z alone, so the walls and portals dictionaries and
    /// List.Contains find a cell while its type changes. Cost is the side code that Tools gives a
    /// neighbour.
    /// </summary>
    public class Cell : ICloneable
    {
        public Cell()
        {
        }

        public Cell(int x, int z)
        {
            X = x;
            Z = z;
        }

        public Cell(int x, int z, int cost)
            : this(x, z)
        {
            Cost = cost;
        }

        public Cell(CellType type, int x, int z)
            : this(x, z)
        {
            Type = type;
        }

        public int X { get; private set; }

        public int Z { get; private set; }

        public int Cost { get; private set; }

        public CellType Type { get; private set; }

        public void SetType(CellType type)
        {
            Type = type;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            return obj is Cell cell && cell.X == X && cell.Z == Z;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Z);
        }
    }
}
