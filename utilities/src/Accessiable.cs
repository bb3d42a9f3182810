namespace utilities
{
    /// <summary>
    /// Unknown is the first member, so it is the default value.
    /// </summary>
    public enum Accessiable
    {
        Unknown,
        Readable,
        ReadWritable
    }
}
