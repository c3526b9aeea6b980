/*
 * Grades a check result, declared in order from Ok through Info and Warning to Blocker.
 */
namespace PellaDex.Setup.Models;

public enum CheckSeverity
{
    Ok,
    Info,
    Warning,
    Blocker
}
