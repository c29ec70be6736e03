// Stand-in for the Input System package's Mouse: no device unless the host sets one; a warp is only recorded.

namespace UnityEngine.InputSystem;

public class Mouse
{
    // Null, as in a game that runs the old input manager alone, until the host puts a mouse here.
    public static Mouse current { get; set; }

    // Where the last warp put the cursor, and how many warps there were, for the host and tests to check.
    public Vector2? WarpedTo { get; private set; }
    public int Warps { get; private set; }

    public void WarpCursorPosition(Vector2 position)
    {
        WarpedTo = position;
        Warps++;
    }
}
