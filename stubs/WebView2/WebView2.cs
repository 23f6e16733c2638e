// Stand-in for the Edge WebView2 runtime, which needs Windows: it draws nothing, but loads the page,
// runs its inline scripts with Jint and keeps localStorage as one file in the user data folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        // Fails, as the runtime does, where the user data folder cannot be created.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = Directory.CreateDirectory(userDataFolder).FullName });
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        const string StorageScript = "(data, save) => { const d = JSON.parse(data); return { get length() { return Object.keys(d).length; }, key: i => Object.keys(d)[i] ?? null, getItem: k => Object.prototype.hasOwnProperty.call(d, k) ? d[k] : null, setItem: (k, v) => { d[k] = String(v); save(JSON.stringify(d)); } }; }";
        readonly string storageFile;
        Engine engine;

        internal CoreWebView2(CoreWebView2Environment environment) => storageFile = Path.Combine(environment.UserDataFolder, "localStorage.json");

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // Each navigation starts a fresh page. A page that fails to load stays blank, and a script that throws
        // stops only itself, as in a browser.
        public void Navigate(string uri)
        {
            engine = new Engine(options => options.CatchClrExceptions());
            var stored = File.Exists(storageFile) ? File.ReadAllText(storageFile) : "{}";
            engine.SetValue("localStorage", engine.Invoke(engine.Evaluate(StorageScript), stored, new Action<string>(data => File.WriteAllText(storageFile, data))));
            engine.SetValue("atob", new Func<string, string>(Atob));
            string html;
            try { using (var client = new WebClient()) html = client.DownloadString(uri); }
            catch (Exception) { return; }
            foreach (Match script in Regex.Matches(html, @"<script\b[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                try { engine.Execute(script.Groups[1].Value); }
                catch (Exception) { }
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var json = new JsonSerializer(engine).Serialize(engine.Evaluate(javaScript));
            return Task.FromResult(json.IsUndefined() ? "null" : json.ToString());
        }

        // Like a browser's atob: padding may be left out, and each byte becomes one Latin-1 character.
        static string Atob(string data)
        {
            data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
            return new string(Convert.FromBase64String(data).Select(b => (char)b).ToArray());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new Core.CoreWebView2(environment);
            return Task.CompletedTask;
        }
    }
}
