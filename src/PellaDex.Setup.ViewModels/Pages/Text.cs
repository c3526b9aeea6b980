namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>Messages for the user that are put together from parts.</summary>
public static class Text
{
    /// <summary>Setup was cancelled after some steps had finished.</summary>
    public static string ProgressCancelledPartial(string finishedSteps) =>
        "Setup was cancelled after these steps finished: " + finishedSteps + ". You can start again.";
}
