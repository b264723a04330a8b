/*
 * Defines two drive update phases, Light and Heavy, with fixed values 0 and 1.
 */
namespace Controller
{
    public enum DriveUpdatePhase
    {
        Light = 0,

        Heavy = 1,
    }
}
