namespace WishDragon
{
    /// <summary>
    /// The abilities a wish can give, in wish order. The numbers are what State stores per player, so
    /// the order must not change.
    /// </summary>
    internal enum AbilityId
    {
        Beam,
        PowerForm,
        EraseOrb,
        ChocolateBeam,
    }
}
