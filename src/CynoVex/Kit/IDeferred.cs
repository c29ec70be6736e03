using System;

namespace CynoVex.Kit
{
    // What a UI class asks of the mod that built its window assets, without seeing that mod's namespace.
    internal interface IDeferred { void Later(Action a); }
}
