// Stand-in for the PeachPie runtime (Pchp.Core, Pchp.Library, Peachpie.Library.Network), which no registry here serves:
// only the members that program.php calls.
using System.Security.Cryptography;
using System.Text;
using Pchp.Core;
using Pchp.Core.Reflection;
using Pchp.Core.Text;

namespace Pchp.Core
{
    public sealed class ScriptAttribute : Attribute { public ScriptAttribute(string path, long timestamp) { } }

    public sealed class ScriptDiedException(int status = 0) : Exception { public int ProcessStatus(Context ctx) => status; }

    public sealed class Context : IDisposable
    {
        readonly Dictionary<string, RoutineInfo> functions = [];
        public PhpArray Globals { get; } = [];

        public static Context CreateConsole(string mainscript, params string[] args)
        {
            var argv = new PhpArray { { 0L, mainscript } };
            for (var i = 0; i < args.Length; i++) argv.Add(i + 1L, args[i]);
            var ctx = new Context();
            ctx.Globals["argv"] = argv;
            return ctx;
        }

        public void OnInclude<T>() { }
        public void DeclareFunction(RoutineInfo routine) => functions[routine.Name] = routine;
        public bool OnUnhandledException(Exception exception) => false;
        public void Dispose() { }
    }

    public readonly struct PhpValue(object value)
    {
        public object Object => value;
        public static readonly PhpValue True = new(true), False = new(false);
        public static PhpValue FromClass(object obj) => new(obj);
        public PhpValue DeepCopy() => this;
        public string AsString(Context ctx) => value switch { null => "", bool b => b ? "1" : "", _ => value.ToString() };
        public static implicit operator PhpValue(string s) => new(s);
        public static implicit operator PhpValue(long l) => new(l);
        public static implicit operator PhpValue(PhpString s) => new(s);
        public static implicit operator PhpValue(PhpArray a) => new(a);
        public static implicit operator PhpValue(PhpResource r) => new(r);
    }

    public class PhpHashtable : OrderedDictionary<object, PhpValue>
    {
        public new PhpValue this[object key] { get => TryGetValue(key, out var v) ? v : default; set => base[key] = value; }
    }

    public sealed class PhpArray : PhpHashtable { }

    public sealed class PhpResource(Stream stream) { public Stream Stream => stream; }

    public static class Operators
    {
        public static void PassValue(ref PhpValue value) { }
        public static PhpValue GetItemValue(PhpValue array, PhpValue key) => array.Object is PhpHashtable h ? h[key.Object] : default;
        public static bool IsEmpty(PhpValue value) => value.Object switch
        {
            null or false or 0L or "" or "0" => true,
            PhpString s => IsEmpty(s.ToString()),
            PhpHashtable h => h.Count == 0,
            _ => false,
        };
        public static void Echo(PhpValue value, Context ctx) => Console.Write(value.AsString(ctx));
    }

    public static class Convert
    {
        public static object AsObject(PhpValue value) => value.Object;
        public static PhpString ToPhpString(PhpValue value, Context ctx) => new(value.AsString(ctx));
    }
}

namespace Pchp.Core.Text
{
    public sealed class PhpString(string value)
    {
        public PhpString(Blob blob) : this(blob.ToString()) { }
        public static bool IsNull(PhpString s) => s is null;
        public byte[] ToBytes(Context ctx) => Encoding.UTF8.GetBytes(value);
        public override string ToString() => value;

        public sealed class Blob
        {
            readonly StringBuilder text = new();
            public void Add(string s) => text.Append(s);
            public void Add(PhpValue value, Context ctx) => text.Append(value.AsString(ctx));
            public override string ToString() => text.ToString();
        }
    }
}

namespace Pchp.Core.Reflection
{
    public sealed class RoutineInfo(string name)
    {
        public string Name => name;
        public static RoutineInfo CreateUserRoutine(string name, RuntimeMethodHandle handle, RuntimeMethodHandle[] overloads) => new(name);
    }
}

namespace Pchp.Core.Utilities
{
    public static class Helpers { public static readonly RuntimeTypeHandle EmptyRuntimeTypeHandle; }
}

namespace Pchp.Library
{
    public static class Environment { public const string PHP_EOL = "\n"; }

    public static class Strings { public static string strtoupper(string s) => s.ToUpperInvariant(); }

    public static class PhpHash
    {
        public static PhpString hash(string algo, byte[] data, bool raw_output = false)
        {
            // Only sha512 is hashed here and any other algorithm gives null, while PHP's hash
            // supports many algorithms.
            var h = algo == "sha512" ? SHA512.HashData(data) : null;
            return h is null ? null : new(raw_output ? Encoding.Latin1.GetString(h) : System.Convert.ToHexStringLower(h));
        }
    }

    public static class PhpPath
    {
        public static PhpResource fopen(Context ctx, PhpResource context, string path, string mode)
        {
            // Every mode but "a" opens an existing file, unlike PHP, where modes such as "w"
            // create or truncate it.
            try { return new(new FileStream(path, mode == "a" ? FileMode.Append : FileMode.Open)); }
            catch (Exception) { return null; }
        }

        public static long fwrite(Context ctx, PhpResource handle, PhpString data, long length = -1)
        {
            var bytes = data.ToBytes(ctx);
            handle.Stream.Write(bytes);
            return bytes.Length;
        }

        public static bool fclose(PhpResource handle) { handle.Stream.Dispose(); return true; }
    }
}

namespace Pchp.Library.DateTime
{
    public static class DateTimeFunctions
    {
        static readonly string[] Formats = ["dd", "MM", "yyyy", "HH", "hh", "mm", "ss"];

        public static long time() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string date(Context ctx, string format, long timestamp)
        {
            var t = DateTimeOffset.FromUnixTimeSeconds(timestamp);
            // Only d, m, Y, H, h, i, s and a are formatted, and every other character is copied,
            // with the time in UTC. PHP's date knows more letters, honours backslash escapes and
            // uses the default time zone.
            return string.Concat(format.Select(c => c == 'a' ? (t.Hour < 12 ? "am" : "pm") : "dmYHhis".IndexOf(c) is var i and >= 0 ? t.ToString(Formats[i]) : c.ToString()));
        }
    }
}

namespace Peachpie.Library.Network
{
    public static class CURLConstants
    {
        public const int CURLOPT_URL = 1, CURLOPT_POST = 2, CURLOPT_RETURNTRANSFER = 3, CURLOPT_POSTFIELDS = 4, CURLINFO_HTTP_CODE = 5;
    }

    public sealed class CURLFile(string fileName, string postName)
    {
        public string FileName => fileName;
        public string PostName => postName ?? Path.GetFileName(fileName);
    }

    public sealed class CURLResource
    {
        public Dictionary<int, PhpValue> Options { get; } = [];
        public long HttpCode { get; set; }
    }

    public static class CURLFunctions
    {
        static readonly HttpClient Http = new();

        public static CURLFile curl_file_create(string filename, string mimetype = null, string postname = null) => new(filename, postname);
        /// <summary>
        /// The url argument is dropped, unlike PHP's curl_init, which sets it as CURLOPT_URL.
        /// </summary>
        public static CURLResource curl_init(string url = null) => new();
        public static bool curl_setopt(RuntimeTypeHandle caller, CURLResource ch, int option, PhpValue value) { ch.Options[option] = value; return true; }
        /// <summary>
        /// The HTTP code is returned whatever option is asked for, unlike PHP, which answers per
        /// option.
        /// </summary>
        public static PhpValue curl_getinfo(CURLResource ch, int option) => ch.HttpCode;
        public static void curl_close(Context ctx, CURLResource ch) { }

        public static PhpValue curl_exec(Context ctx, CURLResource ch)
        {
            try
            {
                using var form = new MultipartFormDataContent();
                foreach (var (key, value) in (PhpArray)ch.Options[CURLConstants.CURLOPT_POSTFIELDS].Object)
                {
                    if (value.Object is CURLFile f) form.Add(new ByteArrayContent(File.ReadAllBytes(f.FileName)), key.ToString(), f.PostName);
                    else form.Add(new StringContent(value.AsString(ctx)), key.ToString());
                }
                using var answer = Http.PostAsync(ch.Options[CURLConstants.CURLOPT_URL].AsString(ctx), form).Result;
                ch.HttpCode = (long)answer.StatusCode;
                // The body is returned even without CURLOPT_RETURNTRANSFER, whereas PHP then
                // prints it and returns true.
                return answer.Content.ReadAsStringAsync().Result;
            }
            catch (Exception) { return PhpValue.False; }
        }
    }
}
