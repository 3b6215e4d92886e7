// The edition chosen on the launcher (0 = FemNet Pro, 1 = FemNet, 2 = Mini), read by the working scenes.
public static class BuildInfo
{
    public static int hqq;
}
