namespace LunarSaver
{
    // Instance kinds; kinds 7 to 9 have no name.
    internal enum Sub { Coin, Vane, Frond, Bdr, Star, Knot, Seal }
}
