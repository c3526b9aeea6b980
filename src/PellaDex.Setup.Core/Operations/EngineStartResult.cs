/*
 * The three outcomes of starting the engine: started, permission denied, or timed out.
 */
namespace PellaDex.Setup.Operations;

public enum EngineStartResult
{
    Started,
    PermissionDenied,
    TimedOut
}
