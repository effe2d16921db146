/*
 * Names the two outcomes a close can have: exit, or minimize.
 */
namespace DRAVALIX.Models;

public enum CloseBehavior
{
    ExitApplication,
    MinimizeToTray
}
