namespace TALRORO.Common.Util
{
    /// <summary>
    /// One shared T per closed type, created by the static initializer on first use of
    /// Singleton&lt;T&gt;. Other code can still call new T().
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly T instance = new T();

        public static T Instance
        {
            get { return instance; }
        }
    }
}
