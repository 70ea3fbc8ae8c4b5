// Stands in for a Firebase Realtime Database server: its REST protocol ({path}.json; GET, PUT, POST, PATCH,
// DELETE; event streams) over an in-memory JSON tree. Written for ZalnoRix from the app's calls, not from
// Firebase's source.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    public sealed class FirebaseStandIn : IDisposable
    {
        private const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        private readonly object _lock = new object();
        private readonly List<Listener> _listeners = new List<Listener>();
        private JToken? _root;
        private HttpListener? _http;
        private long _lastPushTime;
        private long _pushCounter;

        public int Port { get; private set; }

        public string Url => $"http://127.0.0.1:{Port}/";

        // Port 0 picks a free loopback port; Port and Url tell which.
        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            var http = new HttpListener();
            http.Prefixes.Add(Url);
            http.Prefixes.Add($"http://localhost:{port}/");
            http.Start();
            _http = http;
            new Thread(() => Accept(http)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _http?.Close();
            _http = null;
            lock (_lock)
            {
                foreach (var listener in _listeners)
                {
                    listener.Queue.CompleteAdding();
                }
                _listeners.Clear();
            }
        }

        public void Dispose() => Stop();

        // A copy of the node at path ("" or "/" for the root), or null where there is none.
        public JToken? Read(string path)
        {
            lock (_lock)
            {
                return Get(Split(path))?.DeepClone();
            }
        }

        private void Accept(HttpListener http)
        {
            while (http.IsListening)
            {
                try
                {
                    var context = http.GetContext();
                    new Thread(() => Handle(context)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    // Stopped.
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                // Only the path is read, so query parameters such as auth, orderBy or shallow are
                // ignored, unlike Firebase, and no security rules are checked.
                var urlPath = request.Url!.AbsolutePath;
                if (!urlPath.EndsWith(".json"))
                {
                    Answer(response, 404, new { error = "Paths end in .json" });
                    return;
                }
                var path = Split(Uri.UnescapeDataString(urlPath.Substring(0, urlPath.Length - 5)));
                if (request.HttpMethod == "GET" && (request.Headers["Accept"] ?? "").Contains("text/event-stream"))
                {
                    Stream(path, response);
                    return;
                }
                var body = request.HasEntityBody ? JToken.Parse(new StreamReader(request.InputStream).ReadToEnd()) : null;
                switch (request.HttpMethod)
                {
                    case "GET":
                        Answer(response, 200, Read(string.Join("/", path)));
                        break;
                    case "PUT":
                        Answer(response, 200, Change(path, body, false));
                        break;
                    case "POST":
                        var key = NewKey();
                        Change(path.Append(key).ToArray(), body, false);
                        Answer(response, 200, new { name = key });
                        break;
                    case "PATCH" when body is JObject:
                        Answer(response, 200, Change(path, body, true));
                        break;
                    case "DELETE":
                        Change(path, null, false);
                        Answer(response, 200, null);
                        break;
                    default:
                        Answer(response, 400, new { error = "Unsupported" });
                        break;
                }
            }
            catch (JsonException ex)
            {
                Answer(response, 400, new { error = ex.Message });
            }
            catch (Exception)
            {
                response.Abort();
            }
        }

        private static void Answer(HttpListenerResponse response, int status, object? value)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }

        private void Stream(string[] path, HttpListenerResponse response)
        {
            var listener = new Listener(path);
            lock (_lock)
            {
                listener.Queue.Add(Event("put", "/", Get(path)));
                _listeners.Add(listener);
            }
            try
            {
                response.ContentType = "text/event-stream; charset=utf-8";
                response.Headers["Cache-Control"] = "no-cache";
                response.SendChunked = true;
                // No keep-alive events are sent on an idle stream, unlike Firebase.
                foreach (var message in listener.Queue.GetConsumingEnumerable())
                {
                    response.OutputStream.Write(Encoding.UTF8.GetBytes(message));
                    response.OutputStream.Flush();
                }
            }
            catch (Exception)
            {
                // The client went away: found out at the next change.
            }
            finally
            {
                lock (_lock)
                {
                    _listeners.Remove(listener);
                }
                response.Abort();
            }
        }

        // Sets the node at path (for a patch, each child named), tells the listeners, returns what was set.
        private JToken? Change(string[] path, JToken? value, bool patch)
        {
            lock (_lock)
            {
                var below = _listeners.Where(l => l.Path.Length > path.Length && StartsWith(l.Path, path))
                    .ToDictionary(l => l, l => Get(l.Path)?.ToString(Formatting.None));
                // Server values such as {".sv": "timestamp"} are stored as given here, unlike
                // Firebase, which replaces them on write.
                if (patch)
                {
                    foreach (var child in ((JObject)value!).Properties())
                    {
                        _root = With(_root, path.Concat(Split(child.Name)).ToArray(), 0, Clean(child.Value.DeepClone()));
                    }
                }
                else
                {
                    value = Clean(value?.DeepClone());
                    _root = With(_root, path, 0, value);
                }
                foreach (var listener in _listeners)
                {
                    if (StartsWith(path, listener.Path))
                    {
                        var relative = "/" + string.Join("/", path.Skip(listener.Path.Length));
                        listener.Queue.Add(Event(patch ? "patch" : "put", relative, value));
                    }
                    else if (below.TryGetValue(listener, out var before))
                    {
                        var after = Get(listener.Path);
                        if (after?.ToString(Formatting.None) != before)
                        {
                            listener.Queue.Add(Event("put", "/", after));
                        }
                    }
                }
                return value;
            }
        }

        // The node with value set at path[depth..] (a value or array on the way becomes an object); null
        // stands for no node, and emptied objects go away.
        private static JToken? With(JToken? node, string[] path, int depth, JToken? value)
        {
            if (depth == path.Length)
            {
                return value;
            }
            var obj = node as JObject ?? new JObject();
            var key = path[depth];
            var child = With(obj[key], path, depth + 1, value);
            if (child == null)
            {
                obj.Remove(key);
            }
            else if (!ReferenceEquals(child, obj[key]))
            {
                obj[key] = child;
            }
            return obj.HasValues ? obj : null;
        }

        // Firebase keeps no nulls and no empty objects.
        private static JToken? Clean(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token is JObject obj)
            {
                foreach (var property in obj.Properties().ToList())
                {
                    if (Clean(property.Value) == null)
                    {
                        property.Remove();
                    }
                }
                return obj.HasValues ? obj : null;
            }
            return token;
        }

        private JToken? Get(string[] path)
        {
            var node = _root;
            foreach (var key in path)
            {
                node = node switch
                {
                    JObject obj => obj[key],
                    JArray array when int.TryParse(key, out var i) && i >= 0 && i < array.Count => array[i],
                    _ => null
                };
            }
            return node;
        }

        // Unique, time-ordered keys like Firebase's: 8 characters of milliseconds, 12 of a counter.
        private string NewKey()
        {
            lock (_lock)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now > _lastPushTime)
                {
                    _lastPushTime = now;
                    _pushCounter = Random.Shared.NextInt64(1L << 60);
                }
                else
                {
                    _pushCounter++;
                }
                return Encode(_lastPushTime, 8) + Encode(_pushCounter, 12);
            }
        }

        private static string Encode(long value, int length)
        {
            var chars = new char[length];
            for (var i = length - 1; i >= 0; i--)
            {
                chars[i] = PushChars[(int)(value & 63)];
                value >>= 6;
            }
            return new string(chars);
        }

        private static string Event(string name, string path, JToken? data) =>
            $"event: {name}\ndata: {JsonConvert.SerializeObject(new { path, data })}\n\n";

        private static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static bool StartsWith(string[] path, string[] prefix) =>
            path.Length >= prefix.Length && prefix.SequenceEqual(path.Take(prefix.Length));

        private sealed class Listener(string[] path)
        {
            public string[] Path { get; } = path;

            public BlockingCollection<string> Queue { get; } = new BlockingCollection<string>();
        }
    }
}
