// Stand-in for Unity's Java bridge (not the engine): a Java class is reached by its last name among
// the Android stand-ins in stubs/Android, by reflection; what Java would throw arrives as
// AndroidJavaException.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        readonly Type type;
        readonly object instance;

        internal AndroidJavaObject(Type type, object instance) { this.type = type; this.instance = instance; }

        public AndroidJavaObject(string className) : this(Find(className), null) { }

        static Type Find(string className)
        {
            var name = className.Substring(className.LastIndexOf('.') + 1);
            var t = typeof(AndroidJavaObject).Assembly.GetTypes().FirstOrDefault(x => x.Namespace == "Android" && x.Name == name);
            if (t == null) throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
            return t;
        }

        object Invoke(string method, object[] args)
        {
            // Methods are matched here by name and argument count only, and Call and CallStatic
            // both reach static and instance members; Unity's bridge matches the JNI signature
            // from the argument types and keeps static and instance calls apart.
            var m = type.GetMethods(Any).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            if (m == null) throw new AndroidJavaException("java.lang.NoSuchMethodError: " + method);
            try { return m.Invoke(m.IsStatic ? null : instance, args); }
            catch (TargetInvocationException e) { throw new AndroidJavaException(e.InnerException.Message); }
        }

        object Field(string field)
        {
            var f = type.GetField(field, Any);
            if (f == null) throw new AndroidJavaException("java.lang.NoSuchFieldError: " + field);
            return f.GetValue(f.IsStatic ? null : instance);
        }

        static T As<T>(object value)
        {
            if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)(value == null ? null : new AndroidJavaObject(value.GetType(), value));
            return (T)value;
        }

        public T Call<T>(string method, params object[] args) { return As<T>(Invoke(method, args)); }
        public void CallStatic(string method, params object[] args) { Invoke(method, args); }
        public T CallStatic<T>(string method, params object[] args) { return As<T>(Invoke(method, args)); }
        public T Get<T>(string field) { return As<T>(Field(field)); }
        public T GetStatic<T>(string field) { return As<T>(Field(field)); }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
