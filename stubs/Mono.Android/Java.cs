// Stand-in: the Java runtime as bound for .NET (Java.Lang, Java.IO, Java.Util) and Mono.Data.Sqlite's config (not the real bindings).
using System;
using System.Linq;
using System.Reflection;
using Android.StandIn;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Class Class => new Class(GetType());
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
        public static implicit operator Object(string s) => s == null ? null : new String(s);
    }

    public interface ICharSequence
    {
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value) => this.value = value;
        public override string ToString() => value;
    }

    public sealed class Boolean : Object
    {
        /// <summary>
        /// The value is ignored in this stub, unlike Java's Boolean, which stores it and returns it
        /// from booleanValue.
        /// </summary>
        public Boolean(bool value) { }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message, System.Exception inner = null) : base(message, inner) { }
        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.GetType().FullName + ": " + e.Message, e);
    }

    public class RuntimeException : Throwable
    {
        public RuntimeException(string message) : base(message) { }
    }

    public class Thread : Object
    {
        [ThreadStatic]
        static Thread current;
        readonly System.Threading.Thread thread = System.Threading.Thread.CurrentThread;

        public interface IUncaughtExceptionHandler
        {
            void UncaughtException(Thread t, Throwable e);
        }

        public static IUncaughtExceptionHandler DefaultUncaughtExceptionHandler { get; set; }
        public IUncaughtExceptionHandler UncaughtExceptionHandler { get; set; }
        public static Thread CurrentThread() => current ??= new Thread();
        public string Name => thread.Name ?? (Android.OS.Looper.MyLooper() != null ? "main" : "Thread-" + thread.ManagedThreadId);
    }

    public static class JavaSystem
    {
        public static void Exit(int code) => Device.Exit(code);
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public class Runtime : Object
    {
        /// <summary>
        /// Each call returns a new object here, while Java's getRuntime always returns the same
        /// Runtime.
        /// </summary>
        public static Runtime GetRuntime() => new Runtime();

        /// <summary>
        /// No process is started in this stub: only a command whose first word is logcat is acted
        /// on, unlike Java, which runs any command.
        /// </summary>
        public Process Exec(string[] command)
        {
            if (command[0] == "logcat")
            {
                Android.Util.Log.Command(command);
            }
            return new Process();
        }
    }

    public class Process : Object
    {
        /// <summary>
        /// Returns 0 at once, while Java's waitFor blocks until the process ends and returns its
        /// exit code.
        /// </summary>
        public int WaitFor() => 0;
    }

    public sealed class Class : Object
    {
        readonly Type type;

        public Class(Type type) => this.type = type;
        public static Class FromType(Type type) => new Class(type);
        /// <summary>
        /// An unknown name gives the Class of Object here, unlike Java, which throws
        /// ClassNotFoundException.
        /// </summary>
        public static Class ForName(string name) => new Class(Type.GetType(name) ?? typeof(Object));
        public Reflect.Method[] GetDeclaredMethods() => Wrap(type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        public Reflect.Method[] GetMethods() => Wrap(type.GetMethods());
        /// <summary>
        /// The argument types are ignored and the first method with that name is returned, while
        /// Java matches the name and the parameter types.
        /// </summary>
        public Reflect.Method GetDeclaredMethod(string name, params Class[] args) => GetDeclaredMethods().FirstOrDefault(m => m.Name == name) ?? throw new Throwable("NoSuchMethodException: " + name);
        static Reflect.Method[] Wrap(MethodInfo[] ms) => ms.Select(m => new Reflect.Method(m)).ToArray();
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly MethodInfo method;

        internal Method(MethodInfo method) => this.method = method;
        public string Name => method.Name;
        public bool Accessible { get; set; }
        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args) => method.Invoke(obj, args) as Java.Lang.Object;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly string language;

        public Locale(string language) => this.language = language;
        public static Locale Default { get; set; } = new Locale("en");
        public override string ToString() => language;
    }
}

namespace Mono.Data.Sqlite
{
    public enum SQLiteConfig
    {
        Serialized = 3
    }

    public class SqliteConnection
    {
        public static void SetConfig(SQLiteConfig config) { }
    }
}
