// Stand-in for Liquid's Comms: posts its pairs, form-encoded, to its address and raises ResponseComplete
// with the answer on the UI dispatcher; when no answer comes, nothing is raised.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace Liquid.Components
{
    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);

    public class HttpResponseCompleteEventArgs : EventArgs
    {
        public HttpResponseCompleteEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }

    public class Comms
    {
        private static HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private Uri _uri;
        private string _method;
        private KeyValuePair<string, string>[] _pairs;

        public Comms(Uri uri, string method, bool useCache, params KeyValuePair<string, string>[] pairs)
        {
            _uri = uri;
            _method = method;
            _pairs = pairs;
        }

        public event HttpResponseCompleteEventHandler ResponseComplete;

        public void Execute(object state)
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(_method), _uri) { Content = new FormUrlEncodedContent(_pairs) };
                using (HttpResponseMessage response = _client.Send(request))
                {
                    if (!response.IsSuccessStatusCode) return;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                    {
                        if (ResponseComplete != null) ResponseComplete(new HttpResponseCompleteEventArgs(body));
                    });
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
