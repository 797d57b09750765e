namespace room_custom_provider.Models.Ping
{
    /// <summary>
    /// Answer to a ping
    /// </summary>
    public class Response
    {
        public string Date { get; set; }
        public string Greeting { get; set; }
        public string Url { get; set; }
    }
}
