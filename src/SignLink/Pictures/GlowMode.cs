namespace SignLink.Pictures
{
    // How a lit lantern picture reads where it is already lit: AsMade is the assigned pixels untouched,
    // Glowing adds a radiant edge around them, Lit adds light from within, the edges untouched.
    internal enum GlowMode { AsMade, Glowing, Lit }
}
