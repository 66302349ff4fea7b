/*
 * Lazily creates one shared T for each closed generic type. Every read of Instance takes the lock,
 * so T is built only once even when threads race on first access.
 */
namespace GameLauncher.Pattern
{
    //[Singleton<T>].Instance.
    public class Singleton<T> where T : class, new()
    {
        protected static readonly object _instancelock = new object();
        protected static volatile T _instance = null;

        public static T Instance
        {
            get
            {
                lock (_instancelock)
                {
                    if (null == _instance)
                        _instance = new T();
                }

                return _instance;
            }
        }
    }
}
