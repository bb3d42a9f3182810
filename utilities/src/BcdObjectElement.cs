namespace utilities
{
    /// <summary>
    /// A BCD element that refers to another object by its id.
    /// </summary>
    public class BcdObjectElement
    {
        public string Id { get; private set; }

        internal BcdObjectElement(string id)
        {
            Id = id;
        }
    }
}
