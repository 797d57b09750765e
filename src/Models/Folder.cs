namespace room_custom_provider.Models
{
    /// <summary>
    /// Exchange calendar folder
    /// </summary>
    public class Folder
    {
        public string id { get; set; }
        public string key { get; set; }
    }
}
