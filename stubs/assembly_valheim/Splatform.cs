// Stand-in for the game's Splatform platform layer: one signed-in local user.
namespace Splatform;

public static class PlatformManager
{
    public static IDistributionPlatform DistributionPlatform { get; set; } = new LocalPlatform();
}

public interface IDistributionPlatform
{
    IUser LocalUser { get; }
}

public interface IUser
{
    bool IsSignedIn { get; }
    PlatformUserID PlatformUserID { get; }
}

public readonly struct PlatformUserID
{
    public readonly string m_platform;
    public readonly string m_userID;

    public PlatformUserID(string platform, string userID)
    {
        m_platform = platform;
        m_userID = userID;
    }

    public override string ToString() => m_platform + "_" + m_userID;
}

// The host's own user; the host may swap in another IDistributionPlatform.
public sealed class LocalPlatform : IDistributionPlatform, IUser
{
    public IUser LocalUser => this;
    public bool IsSignedIn { get; set; } = true;
    public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Steam", "76561190000000001");
}
