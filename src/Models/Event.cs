namespace room_custom_provider.Models.Event
{
    /// <summary>
    /// Meeting in a room's calendar
    /// </summary>
    public class Event
    {
        public string id { get; set; }
        public string key { get; set; }
        public string title { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public bool isEditable { get; set; }
        public bool isAllDay { get; set; }
        public bool isCheckedIn { get; set; }
        public bool isPrivate { get; set; }
        public bool isCancelled { get; set; }
        public RoomInEvent room { get; set; }
        public People.People organizer { get; set; }
        public Metadata.Metadata metadata { get; set; }
    }

    /// <summary>
    /// Booking of a meeting
    /// </summary>
    public class EventCreate
    {
        public string title { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public bool isCheckedIn { get; set; }
    }

    /// <summary>
    /// Change of a meeting: the fields left null stay as they are
    /// </summary>
    public class EventUpdate
    {
        public string title { get; set; }
        public string start { get; set; }
        public string end { get; set; }
        public bool isCheckedIn { get; set; }
        public Metadata.Metadata metadata { get; set; }
    }

    /// <summary>
    /// Room of a meeting
    /// </summary>
    public class RoomInEvent
    {
        public string id { get; set; }
    }
}
