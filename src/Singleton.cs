/*
 * Gives each type T one shared instance, built by its parameterless constructor the first time
 * Instance is read.
 */
namespace SiemCorrelationEngine
{
    public class Singleton<T> where T : class, new()
    {
        Singleton()
        {
        }

        public static T Instance
        {
            get { return SingletonCreator.instance; }
        }

        class SingletonCreator
        {
            static SingletonCreator() { }

            internal static readonly T instance = new T();
        }
    }
}
