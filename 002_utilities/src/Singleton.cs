namespace utilities
{
    /// <summary>
    /// One shared instance of T per process.
    /// </summary>
    public static class Singleton<T> where T : new()
    {
        private static readonly T _instance = new T();

        public static T Instance
        {
            get { return _instance; }
        }
    }
}
