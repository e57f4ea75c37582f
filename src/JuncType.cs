namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// The quarter piece a cross junction shows on one side.
    /// </summary>
    public enum JuncType
    {
        None,
        WallCrossJunc,
        WallCrossJuncMir,
        WallCrossJuncDbl,
        WallCrossJuncBack,
        WallCrossJuncBackDbl
    }
}
