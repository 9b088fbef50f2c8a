using System.Reflection;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// <para>Singleton template, All the derived classes will be</para>
    /// <para>Singleton.</para>
    /// </summary>
    /// <typeparam name="T">An object type</typeparam>
    public abstract class Singleton<T> where T : class
    {
        #region Fields - Private

        /// <summary>Lock used for the double-checked locks</summary>
        private static object m_locker = new object();
        /// <summary>Singleton instance of type T</summary>
        private static T instance;

        #endregion

        #region Initialize



        /// <summary>
        /// Initilize Methord
        /// </summary>
        protected abstract void Initilize();
        #endregion

        #region Properties

        /// <summary>
        /// <para>Return the class's Instance.</para>
        /// <para>Only used to return the Unique Class instance </para>
        /// <para>and never create this instance again.</para>
        /// </summary>
        public static T Instance
        {
            // Statics are per closed generic type, so each T gets its own instance and its own
            // lock.
            get
            {
                if (Singleton<T>.instance == null)
                {
                    lock (m_locker)
                    {
                        // The second check inside the lock stops two threads that both passed the
                        // outer check from creating two instances.
                        if (Singleton<T>.instance == null)
                        {
                            System.Type t = typeof(T);
                            // Activator.CreateInstance(Type) needs a public parameterless
                            // constructor on T.
                            T created = (T)System.Activator.CreateInstance(t);
                            // Looked up by name among non-public instance methods. T must declare
                            // Initilize, or mi is null and Invoke throws.
                            System.Reflection.MethodInfo mi = t.GetMethod("Initilize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            mi.Invoke(created, null);
                            // Published only once initialized, so the unlocked check above never
                            // hands out a half-made instance, and a failed Initilize caches nothing.
                            Singleton<T>.instance = created;
                        }
                    }
                }
                return Singleton<T>.instance;
            }
        }
        #endregion

        #region Constructor
        protected Singleton()
        {

        }
        #endregion
    }
}
