namespace CynoVex.Kit
{
    // The size and look knobs every panel of the mod offers. Text is a TextScale multiply of the
    // layout's own size, a window's width or height a WidthShare or HeightShare of the screen, its
    // opacity the covering frame's tint: all per panel. X and Y are the position the panel opens at.
    // Resizing is the live drag form, and Resized is called once, at the drag's end.
    internal interface IWindowLook
    {
        float TextScale { get; }
        float WidthShare { get; }
        float HeightShare { get; }
        float Opacity { get; }
        /// <summary>
        /// Unlike the size knobs, position is writable, so a moved panel can record where it now
        /// sits.
        /// </summary>
        float X { get; set; }
        float Y { get; set; }
        /// <summary>
        /// This may be called many times during one drag. Work that should happen once belongs in
        /// Resized.
        /// </summary>
        void Resizing(float widthShare, float heightShare);
        void Resized();
    }
}
