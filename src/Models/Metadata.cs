namespace room_custom_provider.Models.Metadata
{
    /// <summary>
    /// Display metadata of an event
    /// </summary>
    public class Metadata
    {
    }
}
