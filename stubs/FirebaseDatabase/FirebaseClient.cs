// Stands in for the FirebaseDatabase.net client: only what ZalnoRix's FirebaseService calls, done over the
// Realtime Database's REST protocol. Written for ZalnoRix from the app's calls, not from the library's source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Database.Query;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    /// <summary>
    /// Takes no options, unlike FirebaseDatabase.net's client, so requests carry no auth token.
    /// </summary>
    public class FirebaseClient(string baseUrl)
    {
        internal static readonly HttpClient Http = new HttpClient();

        public string BaseUrl { get; } = baseUrl.TrimEnd('/');

        public ChildQuery Child(string name) => new ChildQuery(BaseUrl + "/" + name.Trim('/'));
    }

    public class FirebaseObject<T>(string key, T? obj)
    {
        public string Key { get; } = key;

        public T? Object { get; } = obj;
    }

    /// <summary>
    /// Carries no EventType, unlike FirebaseDatabase.net's FirebaseEvent, which tells inserts and
    /// updates from deletions.
    /// </summary>
    public class FirebaseEvent<T>(string key, T? obj) : FirebaseObject<T>(key, obj);

    // Each child of the node: first all of them, then each as it changes (Object null when deleted).
    // Subscribe is an instance method, so it cannot clash with System.Reactive's extension of the same shape.
    public class FirebaseObservable<T>(string nodeUrl)
    {
        public IDisposable Subscribe(Action<FirebaseEvent<T>> onNext, Action<Exception> onError)
        {
            var subscription = new Subscription();
            _ = Task.Run(() => ListenAsync(onNext, onError, subscription.Token));
            return subscription;
        }

        private async Task ListenAsync(Action<FirebaseEvent<T>> onNext, Action<Exception> onError, CancellationToken token)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, nodeUrl + ".json");
                request.Headers.Accept.ParseAdd("text/event-stream");
                using var response = await FirebaseClient.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token));
                string? eventName = null;
                var data = new StringBuilder();
                while (true)
                {
                    var line = await reader.ReadLineAsync(token) ?? throw new IOException("The server closed the event stream.");
                    if (line.StartsWith("event:"))
                    {
                        eventName = line.Substring(6).Trim();
                    }
                    else if (line.StartsWith("data:"))
                    {
                        data.Append(line.Substring(5).Trim());
                    }
                    else if (line.Length == 0 && eventName != null)
                    {
                        await HandleAsync(eventName, data.ToString(), onNext, token);
                        eventName = null;
                        data.Clear();
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }

        private async Task HandleAsync(string eventName, string data, Action<FirebaseEvent<T>> onNext, CancellationToken token)
        {
            if (eventName == "cancel" || eventName == "auth_revoked")
            {
                throw new InvalidOperationException($"Firebase ended the event stream ({eventName}): {data}");
            }
            if (eventName != "put" && eventName != "patch")
            {
                return;
            }
            var message = JObject.Parse(data);
            var path = message.Value<string>("path")?.Trim('/') ?? "";
            var payload = message["data"];
            var changes = eventName == "put" || payload is not JObject patch
                ? new[] { (path, payload) }
                : patch.Properties().Select(p => ((path + "/" + p.Name).Trim('/'), (JToken?)p.Value)).ToArray();
            var reread = new List<string>();
            foreach (var (at, value) in changes)
            {
                var slash = at.IndexOf('/');
                if (at.Length == 0 && value is JObject children)
                {
                    foreach (var child in children.Properties())
                    {
                        Emit(child.Name, child.Value, onNext);
                    }
                }
                else if (at.Length > 0 && slash < 0)
                {
                    Emit(at, value, onNext);
                }
                else if (slash > 0 && !reread.Contains(at.Substring(0, slash)))
                {
                    reread.Add(at.Substring(0, slash));
                }
            }
            // A change deeper inside a child: read that child again.
            foreach (var key in reread)
            {
                var json = await FirebaseClient.Http.GetStringAsync(nodeUrl + "/" + key + ".json", token);
                Emit(key, JToken.Parse(json), onNext);
            }
        }

        private static void Emit(string key, JToken? value, Action<FirebaseEvent<T>> onNext)
        {
            var deleted = value == null || value.Type == JTokenType.Null;
            onNext(new FirebaseEvent<T>(key, deleted ? default : value!.ToObject<T>()));
        }

        private sealed class Subscription : IDisposable
        {
            private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

            public CancellationToken Token => _cancellation.Token;

            public void Dispose() => _cancellation.Cancel();
        }
    }
}
