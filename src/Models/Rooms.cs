namespace room_custom_provider.Models.Rooms
{
    /// <summary>
    /// Room resource, identified by its e-mail address
    /// </summary>
    public class Room
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
