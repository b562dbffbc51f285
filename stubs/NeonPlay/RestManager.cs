// Small working replacement, written from its callers, of the framework's REST manager, on
// RestSharp. Requests go out asynchronously; their callbacks run on the main thread, in a
// coroutine that the engine's frame loop advances.
using System;
using System.Collections;
using System.Threading.Tasks;
using RestSharp;

namespace NeonPlay.Networking
{
    public class RestManager : Manager
    {
        public enum SubSystem
        {
            RestSharp
        }

        public enum RequestMethod
        {
            Get,
            Post
        }

        /// <summary>Ok: 2xx; Error: another HTTP status; Exception: the request threw; TimedOut.</summary>
        public enum ResponseStatus
        {
            Ok,
            Error,
            Exception,
            TimedOut
        }

        public abstract class JsonSerialiserCommon
        {
            public abstract string Serialise(object jsonObject);

            public abstract TData Deserialise<TData>(string json);
        }

        public interface IClient
        {
            void AddResponseSerialiser(JsonSerialiserCommon serialiser);

            IRequest CreateRequest(RequestMethod method);

            IRequest CreateRequest(string resource, RequestMethod method);
        }

        public interface IRequest
        {
            JsonSerialiserCommon JsonSerialiser { get; set; }

            void AddQueryParameter(string name, string value);

            void AddHeader(string name, string value);

            void AddBody(object body);

            /// <summary>onAborted runs instead of onResponse when no response came.</summary>
            void Send(Action<IResponse> onResponse, Action onAborted);

            void Send<TData>(Action<IResponse<TData>> onResponse, Action onAborted);
        }

        public interface IResponse
        {
            ResponseStatus Status { get; }

            byte[] RawBytes { get; }

            string Error { get; }
        }

        public interface IResponse<TData> : IResponse
        {
            TData Data { get; }
        }

        public IClient CreateClient(string url, SubSystem subSystem, bool followRedirects)
        {
            return new Client(this, new RestClient(new RestClientOptions(url) { FollowRedirects = followRedirects }));
        }

        private sealed class Client : IClient
        {
            public readonly RestManager Manager;
            public readonly RestClient RestClient;
            public JsonSerialiserCommon ResponseSerialiser;

            public Client(RestManager manager, RestClient restClient)
            {
                Manager = manager;
                RestClient = restClient;
            }

            public void AddResponseSerialiser(JsonSerialiserCommon serialiser)
            {
                ResponseSerialiser = serialiser;
            }

            public IRequest CreateRequest(RequestMethod method)
            {
                return CreateRequest(string.Empty, method);
            }

            public IRequest CreateRequest(string resource, RequestMethod method)
            {
                return new Request(this, new RestRequest(resource, method == RequestMethod.Post ? Method.Post : Method.Get));
            }
        }

        private sealed class Request : IRequest
        {
            private readonly Client client;
            private readonly RestRequest restRequest;

            public Request(Client client, RestRequest restRequest)
            {
                this.client = client;
                this.restRequest = restRequest;
            }

            public JsonSerialiserCommon JsonSerialiser { get; set; }

            public void AddQueryParameter(string name, string value)
            {
                restRequest.AddQueryParameter(name, value);
            }

            public void AddHeader(string name, string value)
            {
                restRequest.AddHeader(name, value);
            }

            public void AddBody(object body)
            {
                restRequest.AddStringBody(JsonSerialiser.Serialise(body), ContentType.Json);
            }

            public void Send(Action<IResponse> onResponse, Action onAborted)
            {
                Send<object>(onResponse, onAborted, false);
            }

            public void Send<TData>(Action<IResponse<TData>> onResponse, Action onAborted)
            {
                Send(onResponse, onAborted, true);
            }

            private void Send<TData>(Action<IResponse<TData>> onResponse, Action onAborted, bool readData)
            {
                Task<RestResponse> task = client.RestClient.ExecuteAsync(restRequest);
                client.Manager.StartCoroutine(Receive(task, restResponse =>
                {
                    var response = new Response<TData>(restResponse);
                    if (readData && response.Status == ResponseStatus.Ok)
                    {
                        try
                        {
                            response.Data = client.ResponseSerialiser.Deserialise<TData>(restResponse.Content);
                        }
                        catch (Exception exception)
                        {
                            response.Status = ResponseStatus.Exception;
                            response.Error = exception.Message;
                        }
                    }
                    onResponse(response);
                }, onAborted));
            }

            private static IEnumerator Receive(Task<RestResponse> task, Action<RestResponse> onResponse, Action onAborted)
            {
                while (!task.IsCompleted)
                {
                    yield return null;
                }

                if (task.Result.ResponseStatus == RestSharp.ResponseStatus.Aborted)
                {
                    onAborted();
                }
                else
                {
                    onResponse(task.Result);
                }
            }
        }

        private sealed class Response<TData> : IResponse<TData>
        {
            public Response(RestResponse restResponse)
            {
                RawBytes = restResponse.RawBytes;
                Error = restResponse.ErrorMessage;

                if (restResponse.StatusCode != 0)
                {
                    Status = restResponse.IsSuccessStatusCode ? ResponseStatus.Ok : ResponseStatus.Error;
                    Error = Status == ResponseStatus.Ok ? null : "HTTP " + (int)restResponse.StatusCode;
                }
                else
                {
                    Status = restResponse.ResponseStatus == RestSharp.ResponseStatus.TimedOut ? ResponseStatus.TimedOut : ResponseStatus.Exception;
                }
            }

            public ResponseStatus Status { get; set; }

            public byte[] RawBytes { get; private set; }

            public string Error { get; set; }

            public TData Data { get; set; }
        }
    }
}
