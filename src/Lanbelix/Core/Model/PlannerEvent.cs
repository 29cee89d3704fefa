/*
 * Holds a planner entry tied to an integer Weekday, with Time stored as an unparsed string; Copy
 * makes a shallow clone.
 */
namespace Lanbelix.Core.Model;

// Wiederkehrender Planer-Termin ohne Datum, nur mit Wochentag.
public sealed class PlannerEvent
{
    public string Id { get; set; } = "";
    public string Time { get; set; } = "";
    public string Title { get; set; } = "";
    public string ColorHex { get; set; } = "ff2d78";
    public int Weekday { get; set; }
    public PlannerEvent Copy() => (PlannerEvent)MemberwiseClone();
}
