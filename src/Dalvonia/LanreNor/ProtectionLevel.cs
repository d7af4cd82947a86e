namespace LanreNor
{
    public enum ProtectionLevel
    {
        NotProtected = 0,
        SemiProtected = 1,
        Protected = 2,
        LatestVersionOnly = 3,//only the latest versions are counted yet (the versions database is loading)

        // the callers' names
        Protection_Error = NotProtected,
        Protection_Sufficient = SemiProtected,
        Protection_Full = Protected
    }
}
