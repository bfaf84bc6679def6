namespace VelneRo.Services;

/// <summary>
/// Whether the app starts when the user signs in.
/// </summary>
public interface IStartupRegistrationService
{
    bool IsEnabled();

    void SetEnabled(bool isEnabled);
}
