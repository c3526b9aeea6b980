/*
 * Declares recording an executable path with its arguments, and clearing that record.
 */
namespace PellaDex.Setup.Infrastructure;

public interface IResumeRegistration
{
    void Register(
        string executablePath,
        string arguments
    );

    void Clear();
}
