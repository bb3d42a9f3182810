using System;

namespace utilities
{
    /// <summary>
    /// One lazily created, thread-safe instance of T per process.
    /// </summary>
    public static class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }
    }
}
