namespace SignLink.Pictures
{
    // Where a mount goes against the backing.
    internal enum Placement { Above, Centred, Below, Custom }
}
