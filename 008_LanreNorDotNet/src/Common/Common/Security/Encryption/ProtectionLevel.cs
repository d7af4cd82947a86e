namespace LanreNor
{
    public enum ProtectionLevel
    {
        NotProtected = 0,
        SemiProtected = 1,
        Protected = 2
    }
}
