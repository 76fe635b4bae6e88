// Stand-in for the platform (host): context, multi-language text, resources, utilities, JSON, logs
// and background work. Not the product's code; only what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Kingdee.BOS
{
    public enum SubSystemType { BOS, WF, MD, SCP, FORM, BASE, SL, WORKFLOW, SMC, PT }

    /// <summary>A language that the platform's users work in.</summary>
    [Serializable]
    public class Language
    {
        public int LocaleId { get; set; }
    }

    /// <summary>The signed-in user, organisation and database of a call.</summary>
    [Serializable]
    public class Context
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string DBId { get; set; } = "default";
        public int UserLocaleId { get; set; } = LocaleValue.DefaultLCID;
        [JsonIgnore]
        public CultureInfo UserLocale { get { return CultureInfo.GetCultureInfo(UserLocaleId); } set { UserLocaleId = value.LCID; } }
        public List<Language> UseLanguages { get; set; } = new List<Language> { new Language { LocaleId = LocaleValue.DefaultLCID } };
        [JsonIgnore]
        public List<int> UseLanguageIds { get { return UseLanguages.Select(l => l.LocaleId).ToList(); } }

        // The call's session details, copied as they are into a cloned context.
        public string ClientInfo { get; set; }
        public string CharacterSet { get; set; }
        public bool IsStartTimeZoneTransfer { get; set; }
        public string LoginName { get; set; }
        public string EntryRole { get; set; }
        public string Salt { get; set; }
        public string UserPhone { get; set; }
        public string UserEmail { get; set; }
        public string UserAuthenticationMethod { get; set; }
        public string UserLoginType { get; set; }
        public string UserX509Certificate { get; set; }
        public string TransIsolationLevel { get; set; }
        public string ConsolePageId { get; set; }
        public string CurrentServerName { get; set; }
        public string ModuleName { get; set; }
        public string CallerName { get; set; }
        public string CallStack { get; set; }
        public string KDPassportId { get; set; }
        public string GateWayIp { get; set; }
        public string CreateContextGuid { get; set; }
        public string NetCtrlMonitorIDForDataCenterM { get; set; }
        public bool IsMultiOrg { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; }
    }

    /// <summary>A text per language id (LCID); 2052 is the default language.</summary>
    [Serializable]
    public class LocaleValue : Dictionary<int, string>
    {
        public const int DefaultLCID = 2052;
        public LocaleValue() { }
        public LocaleValue(string value, int lcid = DefaultLCID) { this[lcid] = value; }

        public new string this[int lcid]
        {
            get { string v; return TryGetValue(lcid, out v) ? v : null; }
            set { base[lcid] = value; }
        }

        public string ToString(CultureInfo culture)
        {
            string v = culture != null ? this[culture.LCID] : null;
            return v ?? this[DefaultLCID] ?? Values.FirstOrDefault() ?? string.Empty;
        }

        public override string ToString() { return ToString((CultureInfo)null); }

        public string GetString(int lcid) { return this[lcid] ?? ToString(); }

        public static implicit operator LocaleValue(string value) { return value == null ? null : new LocaleValue(value); }

        public static implicit operator string(LocaleValue value) { return value?.ToString(); }
    }

    public class KDException : Exception
    {
        public string Code { get; }
        public KDException(string code, string message) : base(message) { Code = code; }
        public KDException(string code, string message, Exception inner, bool isFromServer) : base(message, inner) { Code = code; }
        public string GetErrorInfo() { return Code + ": " + Message; }
    }
}

namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        /// <summary>Returns the text it is given; the stand-in keeps no translations.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return text;
        }

        public static string LoadResFormat(string text, string id, string cultureName, SubSystemType subSystem)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Core.Util
{
    public static class MultiLangUtil
    {
        public static LocaleValue LoadUseLanguageValue(Context ctx, string text, string id, SubSystemType subSystem, params object[] args)
        {
            return new LocaleValue(text, ctx != null ? ctx.UserLocale.LCID : LocaleValue.DefaultLCID);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static string Object2String(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool Object2Bool(object value, bool defaultValue = false)
        {
            string s = Object2String(value).Trim();
            if (s == string.Empty) return defaultValue;
            if (s == "1") return true;
            if (s == "0") return false;
            bool b;
            return bool.TryParse(s, out b) ? b : defaultValue;
        }

        public static int Object2Int(object value, int defaultValue = 0)
        {
            int i;
            return int.TryParse(Object2String(value), NumberStyles.Any, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        public static long Object2Int64(object value, long defaultValue = 0)
        {
            long i;
            return long.TryParse(Object2String(value), NumberStyles.Any, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }

        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value == DBNull.Value || Object2String(value).Length == 0;
        }

        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(Object2String(value));
        }

        /// <summary>A deep copy through the serializer.</summary>
        public static object CreateCopy(object value)
        {
            return SerializatonUtil.Deserialize(SerializatonUtil.Serialize(value));
        }
    }

    public static class StringUtils
    {
        public static bool IsEmpty(this string value) { return string.IsNullOrEmpty(value); }

        public static bool EqualsIgnoreCase(this string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>At most length characters from start; a cut text gets the suffix appended.</summary>
        public static string SubStr(string value, int start, int length, string suffix = "")
        {
            if (value == null || start >= value.Length || length <= 0) return string.Empty;
            if (value.Length - start <= length) return value.Substring(start);
            return value.Substring(start, length) + suffix;
        }

        public static string SubStr(string value, Context ctx, int length, string suffix)
        {
            return SubStr(value, 0, length, suffix);
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty(this IEnumerable list)
        {
            return list == null || !list.GetEnumerator().MoveNext();
        }
    }

    public static class TypeHelper
    {
        public static bool IsEmpty(object value)
        {
            if (value == null) return true;
            if (value is LocaleValue lv) return lv.Values.All(string.IsNullOrEmpty);
            return ObjectUtils.IsNullOrEmpty(value);
        }

        public static T Convert<T>(object value)
        {
            return (T)ConvertTo(value, typeof(T));
        }

        public static object ConvertTo(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum) return Enum.Parse(target, ObjectUtils.Object2String(value), true);
            // An enum reads as its numeric code, the way the designer stores enum constants.
            if (target == typeof(string)) return value is Enum ? System.Convert.ToInt32(value).ToString() : ObjectUtils.Object2String(value);
            if (target == typeof(bool)) return ObjectUtils.Object2Bool(value);
            if (value is IConvertible) return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return value;
        }
    }

    /// <summary>Serializes objects with their types, so a copy comes back as the same class.</summary>
    public static class SerializatonUtil
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        };

        public static string Serialize(object value) { return JsonConvert.SerializeObject(value, Settings); }

        public static object Deserialize(string value) { return JsonConvert.DeserializeObject(value, Settings); }
    }
}

namespace Kingdee.BOS.Util
{
    /// <summary>The platform's settings that the workflow reads.</summary>
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; } = new KDConfiguration();

        /// <summary>How often one user may auto-approve the same activity in one run; 0 switches the check off.</summary>
        public int EndlessLoopMaxTimes { get; set; } = 3;
        public int WorkflowMesContentLength { get; set; } = 2000;
        /// <summary>Automatic actions wake their activity from a queued job instead of at once.</summary>
        public bool WorkflowAutoActionWakeupAsync { get; set; }
        /// <summary>A failed automatic operation is retried in the background instead of going to a person.</summary>
        public bool WorkflowErrorRetry { get; set; }
    }
}

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object; keeps the order in which keys are added.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        public static JSONObject Parse(string json) { return JsonConvert.DeserializeObject<JSONObject>(json); }

        public string ToJSONString() { return JsonConvert.SerializeObject(this); }
        public override string ToString() { return ToJSONString(); }
    }

    public static class KDJsonConverterHelper
    {
        public static string Serialize(object value) { return JsonConvert.SerializeObject(value); }
        public static T Deserialize<T>(string value) { return JsonConvert.DeserializeObject<T>(value); }
    }
}

namespace Kingdee.BOS.Log
{
    public class LogEntry
    {
        public string Level { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public override string ToString() { return Level + " [" + Source + "] " + Message + (Exception != null && Exception.Message != Message ? " (" + Exception.Message + ")" : ""); }
    }

    /// <summary>The platform's text log; the stand-in keeps every entry.</summary>
    public static class Logger
    {
        public static readonly ConcurrentQueue<LogEntry> Entries = new ConcurrentQueue<LogEntry>();

        public static void Error(string source, string message, Exception ex = null)
        {
            Entries.Enqueue(new LogEntry { Level = "Error", Source = source, Message = message, Exception = ex });
        }

        public static void Info(string source, string message)
        {
            Entries.Enqueue(new LogEntry { Level = "Info", Source = source, Message = message });
        }
    }

    public static class LoggerWithContext
    {
        public static void Error(Context ctx, string source, string message, Exception ex = null) { Logger.Error(source, message, ex); }
        public static void Info(Context ctx, string source, string message) { Logger.Info(source, message); }
    }
}

namespace Kingdee.BOS.KDThread
{
    public class AsynResult
    {
        public bool Success { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>Background work on real tasks; the host waits for what is queued before it reports.</summary>
    public static class MainWorker
    {
        private static readonly List<Task> Pending = new List<Task>();

        public static void QuequeTask(Context ctx, Action action, Action<AsynResult> callback)
        {
            Task task = Task.Run(() =>
            {
                var result = new AsynResult { Success = true };
                try { action(); }
                catch (Exception ex) { result.Success = false; result.Exception = ex; }
                if (callback != null) callback(result);
            });
            lock (Pending) Pending.Add(task);
        }

        /// <summary>Waits until every queued task, and any task they queue, has finished.</summary>
        public static void WaitAll()
        {
            while (true)
            {
                Task[] tasks;
                lock (Pending)
                {
                    Pending.RemoveAll(t => t.IsCompleted);
                    tasks = Pending.ToArray();
                }
                if (tasks.Length == 0) return;
                Task.WaitAll(tasks);
            }
        }
    }
}
