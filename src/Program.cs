/*
 * Parses command-line options, opens a WebView2 window at a given URL with a given user data
 * folder, and polls the page's localStorage once a second for an access token whose embedded
 * expiry is far enough ahead. Program holds the parsed options and the answered flag that
 * LoginForm also relies on. Answer prints one JSON line to standard output, and only the first
 * outcome counts: success, timeout, missing runtime or window close. Hidden mode runs the same
 * flow with the window off-screen and a shorter default timeout.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TalsaRa.WebViewLogin;

static class Program
{
    static Dictionary<string, string> opts = new();
    static bool answered;

    [STAThread]
    static int Main(string[] args)
    {
        // Each "--name" takes the next argument as its value unless that argument also starts with
        // "--", in which case it becomes "1". For example, "--hidden --url x" gives hidden=1 and
        // url=x. Later duplicates overwrite earlier ones.
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            var key = args[i].Substring(2);
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) opts[key] = args[++i];
            else opts[key] = "1";
        }
        // Exit code 2 means url or data is missing; a usage answer is still printed.
        if (!opts.ContainsKey("url") || !opts.ContainsKey("data"))
        {
            Answer("none", "usage");
            return 2;
        }

        Application.EnableVisualStyles();
        Application.Run(new LoginForm());
        // Reports "closed" if the window closed before any other outcome was answered.
        if (!answered) Answer("none", "closed");
        return 0;
    }

    public static string Opt(string name, string? fallback = null) => opts.TryGetValue(name, out var v) ? v : fallback;

    public static void Answer(string state, string? reason = null, string? token = null, long expiresAt = 0)
    {
        // The flag lets only the first call print; later calls return silently.
        if (answered) return;
        answered = true;
        string payload;
        // The page script only lets the token contain letters, digits, dot, underscore and hyphen.
        // expiresAt is in epoch milliseconds.
        if (state == "linked") payload = $"{{\"state\":\"linked\",\"accessToken\":\"{token}\",\"expiresAt\":{expiresAt}}}";
        else payload = $"{{\"state\":\"none\",\"reason\":\"{reason}\"}}";
        Console.Out.WriteLine(payload);
        Console.Out.Flush();
    }
}

class LoginForm : Form
{
    readonly WebView2 view;
    readonly System.Windows.Forms.Timer poll;
    readonly DateTime deadline;
    readonly bool hidden;
    /// <summary>
    /// Epoch milliseconds that a token's expiry must exceed; 0 when absent or unparsable.
    /// </summary>
    readonly long after;
    readonly string key;

    public LoginForm()
    {
        view = new WebView2 { Dock = DockStyle.Fill };
        poll = new System.Windows.Forms.Timer { Interval = 1000 };
        hidden = Program.Opt("hidden") != null;
        after = long.TryParse(Program.Opt("after", "0"), out var value) ? value : 0;
        key = Program.Opt("key", "auth_tokens")!;
        Text = Program.Opt("title", "TalsaRa");
        ClientSize = new System.Drawing.Size(520, 780);
        StartPosition = FormStartPosition.CenterScreen;
        if (hidden)
        {
            ShowInTaskbar = false;
            // Visible-on-screen but far offscreen. Never move it later.
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(-32000, -32000);
            ClientSize = new System.Drawing.Size(1100, 800);
        }
        Controls.Add(view);
        // Defaults to 45 seconds when hidden and 600 when visible; an unparsable value gives 600
        // in either mode.
        var seconds = int.TryParse(Program.Opt("timeout", hidden ? "45" : "600"), out var t) ? t : 600;
        deadline = DateTime.UtcNow.AddSeconds(seconds);
        Load += async (_, __) => await Start();
        poll.Tick += async (_, __) => await Check();
    }

    async System.Threading.Tasks.Task Start()
    {
        try
        {
            // Runs that share the same data folder share its cookies and localStorage.
            var environment = await CoreWebView2Environment.CreateAsync(null, Program.Opt("data"), null);
            await view.EnsureCoreWebView2Async(environment);
        }
        catch
        {
            Program.Answer("none", "noRuntime");
            Close();
            return;
        }
        view.CoreWebView2.Settings.AreDevToolsEnabled = false;
        view.CoreWebView2.Navigate(Program.Opt("url")!);
        poll.Start();
    }

    async System.Threading.Tasks.Task Check()
    {
        if (DateTime.UtcNow > deadline)
        {
            poll.Stop();
            Program.Answer("none", "timeout");
            Close();
            return;
        }
        string raw;
        // A failed script call, for example during navigation, skips this tick so the next tick
        // retries.
        try { raw = await view.CoreWebView2.ExecuteScriptAsync(Script(key)); }
        catch { return; }
        // The script's string result comes back JSON-quoted; trimming leaves "exp|token" or empty.
        raw = (raw ?? "").Trim('"');
        var split = raw.IndexOf('|');
        if (split <= 0) return;
        if (!long.TryParse(raw.Substring(0, split), out var exp)) return;
        var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        // The token must stay valid more than a minute from now and be newer than the after value;
        // otherwise polling continues.
        if (exp <= now + 60_000 || exp <= after) return;
        poll.Stop();
        Program.Answer("linked", null, raw.Substring(split + 1), exp);
        Close();
    }

    static string Script(string key)
    {
        // Escapes the key so it fits inside single-quoted JavaScript literals.
        key = (key ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        // Matches a key equal to or ending with the given key, decodes the token's JWT payload,
        // and returns its exp seconds times 1000, a pipe and the token, or an empty string.
        return $"(() => {{ for (let i = 0; i < localStorage.length; i++) {{ const k = localStorage.key(i); if (k === '{key}' || (k && k.endsWith('{key}'))) {{ try {{ const v = JSON.parse(localStorage.getItem(k)); const t = v && (v.accessToken || v.access_token); if (!t) return ''; const p = JSON.parse(atob(t.split('.')[1].replace(/-/g, '+').replace(/_/g, '/'))); return /^[A-Za-z0-9._-]+$/.test(t) ? (p.exp * 1000) + '|' + t : ''; }} catch (e) {{ return ''; }} }} }} return ''; }})()";
    }
}
