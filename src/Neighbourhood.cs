namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// How many neighbours matched, and the sum of their side codes (see Tools).
    /// </summary>
    public class Neighbourhood
    {
        public int Count { get; set; }

        public int Cost { get; set; }
    }
}
