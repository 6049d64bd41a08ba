namespace NorveRio.Pos.Desktop;

/// <summary>The update-ready notice shows at most once a day: never on the day the shell started or the day it was dismissed.</summary>
internal sealed class UpdateReminder(DateOnly startedOn)
{
    private DateOnly _quietDay = startedOn;

    public bool IsDue(DateOnly today) => today > _quietDay;

    public void Dismiss(DateOnly today) => _quietDay = today;
}
