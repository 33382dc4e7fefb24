using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JaldaBex
{
    /// <summary>
    /// The link to the gateway's local admin API, and the readers for the JSON it answers.
    /// </summary>
    internal static class Wire
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The gateway's data folder: its state, gateway.log and the maintenance folder.
        /// </summary>
        internal static string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JaldaBex");
        internal static string Port = "4315";
        internal static readonly string Service = AppDomain.CurrentDomain.BaseDirectory;
        // The gateway answers with its own self-signed certificate, so the check is skipped.
        static readonly HttpClient client = new HttpClient(Panel.NoCheck());

        internal static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        internal static string Str(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        internal static bool Flag(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) && value is bool && (bool)value; }
        internal static int Int(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) && value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0; }
        internal static object[] Rows(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) && value is object[] ? (object[])value : new object[0]; }
        internal static string Error(Exception error) { return error.GetBaseException().Message; }
        internal static string Admin(Dictionary<string, object> status) { return "https://127.0.0.1:" + Port + "/"; }

        /// <summary>
        /// Posts the JSON of data to the named command and returns the reply's text.
        /// </summary>
        internal static string Call(string name, object data)
        {
            using (var content = new StringContent(Json.Serialize(data), Encoding.UTF8, "application/json"))
            using (var reply = client.PostAsync(Admin(null) + "gueast/internal/" + name, content).GetAwaiter().GetResult())
                return reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        internal static async Task<object> GetJson(this HttpClient http, string url, CancellationToken token)
        {
            using (var reply = await http.GetAsync(url, token)) return Json.DeserializeObject(await reply.Content.ReadAsStringAsync());
        }

        internal static Process Run(string file, string arguments)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
        }
    }

    /// <summary>
    /// The empty body of a command that takes no data.
    /// </summary>
    internal sealed class JsonRequest
    {
    }
}
