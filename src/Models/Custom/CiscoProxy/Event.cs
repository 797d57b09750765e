/*
 * Holds the body for creating a calendar event: a subject, a location carrying a display name, and
 * start and end times, each a date-time string paired with a time-zone name.
 */
namespace room_custom_provider.Models.Custom.CiscoProxy.Event
{
    /// <summary>
    /// Body of a calendar event request
    /// </summary>
    public class CreateRequest
    {
        public string subject { get; set; }
        public location location { get; set; }
        public time start { get; set; }
        public time end { get; set; }
    }

    public class location
    {
        public string displayName { get; set; }
    }

    public class time
    {
        public string dateTime { get; set; }
        public string timeZone { get; set; }
    }
}
