namespace RemedyGate.Models
{
    /// <summary>
    /// A custom client to lay over the base client; the original client has no files of its own
    /// </summary>
    public class CustomClientOption
    {
        public string Name { get; set; }

        public bool IsOriginal { get; set; }
    }
}
