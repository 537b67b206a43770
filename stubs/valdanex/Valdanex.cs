// Stand-in for Valdanex, the local audio player whose now-playing strip Obdara shows in its title
// bar (ValdanexLink). It plays nothing: it holds a play queue and a playing flag, answers
// GET /api/player with the player's state as JSON and moves through the queue or toggles playing on
// POST /api/player/prev, /playpause and /next, on 127.0.0.1 at the port it is given.
//   mono Valdanex.exe PORT TRACK... where TRACK is "artist|title|album", or @FILE with one such line
//   per track.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class Valdanex
{
    static string[][] _queue;
    static int _current;
    static bool _playing = true;

    static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: Valdanex.exe PORT \"artist|title|album\"... | @queue.txt");
            return 2;
        }
        _queue = args.Skip(1).SelectMany(a => a.StartsWith("@") ? File.ReadAllLines(a.Substring(1)) : new[] { a })
            .Where(l => l.Trim().Length > 0).Select(l => (l + "||").Split('|').Select(p => p.Trim()).ToArray()).ToArray();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("Valdanex stand-in on 127.0.0.1:" + port + ", " + _queue.Length + " track(s)");
        while (true)
        {
            var ctx = http.GetContext();
            try
            {
                string path = ctx.Request.Url.AbsolutePath, body = null;
                if (ctx.Request.HttpMethod == "GET" && path == "/api/player") body = State();
                else if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/api/player/") && Command(path.Substring(12))) body = State();
                ctx.Response.StatusCode = body == null ? 404 : 200;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(body ?? "{\"error\":\"not found\"}");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception x) { Console.Error.WriteLine(x.Message); }   // a request the listener already refused
        }
    }

    static bool Command(string name)
    {
        lock (_queue)
        {
            if (name == "next") _current = Math.Min(_current + 1, Math.Max(0, _queue.Length - 1));
            else if (name == "prev") _current = Math.Max(_current - 1, 0);
            else if (name == "playpause") _playing = !_playing;
            else return false;
            return true;
        }
    }

    // The current track's fields come before "next", as the player sends them.
    static string State()
    {
        lock (_queue)
        {
            var t = _queue.Length > 0 ? _queue[_current] : new[] { "", "", "" };
            var next = _queue.Skip(_current + 1).Select(n => "{\"title\":" + Str(n[1]) + ",\"artist\":" + Str(n[0]) + ",\"album\":" + Str(n[2]) + "}");
            return "{\"app\":\"Valdanex\",\"version\":\"0.15.30A\",\"playing\":" + (_playing && _queue.Length > 0 ? "true" : "false")
                + ",\"title\":" + Str(t[1]) + ",\"artist\":" + Str(t[0]) + ",\"album\":" + Str(t[2]) + ",\"next\":[" + string.Join(",", next) + "]}";
        }
    }

    static string Str(string s)
    {
        var b = new StringBuilder("\"");
        foreach (char c in s)
            b.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString());
        return b.Append('"').ToString();
    }
}
