namespace room_custom_provider.Models.People
{
    /// <summary>
    /// User, identified by its e-mail address
    /// </summary>
    public class People
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
