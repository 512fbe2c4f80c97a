/*
 * Models a program slot: a time window, an optional weekday filter, its length in hours and a
 * short day label.
 */
namespace StreamBoss.Views.Schedule;

public record ProgramBlock(
    string Id,
    string Title,
    string Channel,
    TimeSpan Start,
    TimeSpan End,
    string Color,
    string Description = "",
    string ContentPath = "",
    List<DayOfWeek>? Days = null)
{
    public double DurationHours => (End - Start).TotalHours;

    /// <summary>
    /// A null or empty day list means the block runs every day.
    /// </summary>
    public bool AppliesToDay(DayOfWeek day) => Days == null || Days.Count == 0 || Days.Contains(day);

    public string DaysDisplay
    {
        get
        {
            if (Days == null || Days.Count == 0 || Days.Count == 7)
                return "Todos los días";
            // Indexes DayAbbrev by DayOfWeek value, with Sunday as 0, so Friday and Monday give "L
            // V".
            var sorted = Days.OrderBy(d => (int)d).Select(d => DayAbbrev[(int)d]);
            return string.Join(" ", sorted);
        }
    }

    static readonly string[] DayAbbrev = ["D", "L", "M", "X", "J", "V", "S"];
}
