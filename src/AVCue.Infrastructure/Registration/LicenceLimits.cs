/*
 * Holds two constant caps, on cues and on overrides, for unlicenced use.
 */
namespace AVCue.Infrastructure.Registration;

public static class LicenceLimits
{
    public const int MaxUnlicencedCues = 10;

    public const int MaxUnlicencedOverrides = 3;
}
