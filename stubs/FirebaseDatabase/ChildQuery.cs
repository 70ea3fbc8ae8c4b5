// Stands in for the FirebaseDatabase.net client's child queries: only what ZalnoRix's FirebaseService calls.
// Written for ZalnoRix from the app's calls, not from the library's source.
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database.Query
{
    public class ChildQuery(string nodeUrl)
    {
        public ChildQuery Child(string name) => new ChildQuery(nodeUrl + "/" + name.Trim('/'));

        public Task PutAsync<T>(T obj) => SendAsync(HttpMethod.Put, obj);

        public async Task<FirebaseObject<T>> PostAsync<T>(T obj)
        {
            var answer = await SendAsync(HttpMethod.Post, obj);
            var key = JObject.Parse(answer).Value<string>("name") ?? throw new HttpRequestException("No key in " + answer);
            return new FirebaseObject<T>(key, obj);
        }

        public Task DeleteAsync() => SendAsync(HttpMethod.Delete, null);

        /// <summary>
        /// Unlike FirebaseDatabase.net, whose AsObservable gives an
        /// IObservable&lt;FirebaseEvent&lt;T&gt;&gt;, this gives a plain class with its own
        /// Subscribe, so Rx operators cannot be applied to it.
        /// </summary>
        public FirebaseObservable<T> AsObservable<T>() => new FirebaseObservable<T>(nodeUrl);

        private async Task<string> SendAsync(HttpMethod method, object? body)
        {
            using var request = new HttpRequestMessage(method, nodeUrl + ".json");
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            using var response = await FirebaseClient.Http.SendAsync(request);
            var answer = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Firebase {method} {request.RequestUri} failed: {(int)response.StatusCode} {answer}", null, response.StatusCode);
            }
            return answer;
        }
    }
}
