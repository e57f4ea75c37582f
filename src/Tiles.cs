using System;
using UnityEngine;

namespace Assets.Scripts.Terrain
{
    /// <summary>
    /// The tiles and prefabs a level is built from, set in the inspector. The arrays hold variants
    /// that one is picked from at random.
    /// </summary>
    [Serializable]
    public class Tiles
    {
        public GameObject floor;
        public GameObject wallStraight;
        public GameObject[] wallStraightLamp;
        public GameObject wallStraightDbl;
        public GameObject wallCorner;
        public GameObject[] wallCornerLamp;
        public GameObject wallCornerDbl;
        public GameObject wallInsideCorner;
        public GameObject wallInsideCornerDbl;
        public GameObject wallEnclosed;
        public GameObject wallCrossJunc;
        public GameObject wallCrossJuncDbl;
        public GameObject wallCrossJuncBack;
        public GameObject wallCrossJuncBackDbl;
        public GameObject wallPortal;
        public GameObject wallPortalBlocked;
        public GameObject mausoleum;
        public GameObject[] floorRareDecoration;
        public GameObject[] plantCommonDecoration;
        public GameObject[] floorCommonDecoration;
        public GameObject portalUp;
        public GameObject portalDown;
        public GameObject straightLamp;
        public GameObject cornerLamp;
    }
}
