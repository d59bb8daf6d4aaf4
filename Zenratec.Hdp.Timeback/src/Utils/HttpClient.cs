/*
 * Sends synchronous GET, POST, PUT and DELETE requests, building a new System.Net.Http client for
 * each call from this object's timeout, bearer token and certificate setting. Each public method
 * logs the request line when enabled and starts the async call. MakeResponse then blocks on the
 * result and wraps the reply in HttpResponse. Failures arrive as AggregateException; they are
 * logged and rethrown as this namespace's HttpRequestException, with an error code chosen from the
 * inner exception. A request body may be a JSON string or a FileStream.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Utils
{
   internal class HttpClient
   {
      /// <summary>
      /// Seconds; CreateHttpClient converts it with TimeSpan.FromSeconds, so the default 60 gives a
      /// one-minute limit, after which the cancellation is reported as TimedOut.
      /// </summary>
      public int Timeout { get; set; } = 60;

      public bool LogUrl { get; set; } = true;
      /// <summary>
      /// Sent as the Bearer credential in the Authorization header of every request built by
      /// CreateHttpClient.
      /// </summary>
      public string BearerToken { get; set; }

      /// <summary>
      /// When false, the handler's certificate callback accepts any server certificate.
      /// </summary>
      public bool VerifySsl { get; set; } = true;

      public HttpClient()
      {
      }

      public HttpResponse Get(string url)
      {
         LogRequest("GET", url);
         // MakeResponse blocks until the reply arrives, so the client is disposed only after the
         // response has been wrapped.
         using var httpClient = CreateHttpClient();
         var task = httpClient.GetAsync(url);
         return MakeResponse(url, task);
      }

      public HttpResponse Post(string url, object data)
      {
         LogRequest("POST", url);
         using var httpClient = CreateHttpClient();
         // Null data gives a request with no body. Any type other than string or FileStream throws
         // ArgumentException before the request is sent.
         var content = CreateRequestContent(data);
         var task = httpClient.PostAsync(url, content);
         return MakeResponse(url, task);
      }

      public HttpResponse Put(string url, object data)
      {
         LogRequest("PUT", url);
         using var httpClient = CreateHttpClient();
         var content = CreateRequestContent(data);
         var task = httpClient.PutAsync(url, content);
         return MakeResponse(url, task);
      }

      public HttpResponse Delete(string url)
      {
         LogRequest("DELETE", url);
         using var httpClient = CreateHttpClient();
         var task = httpClient.DeleteAsync(url);
         return MakeResponse(url, task);
      }

      /// <summary>
      /// Logs only the method and URL, not the body or token.
      /// </summary>
      void LogRequest(string method, string url)
      {
         if (LogUrl)
            logger.LogInformation(method + " " + url);
      }

      System.Net.Http.HttpClient CreateHttpClient()
      {
         System.Net.Http.HttpClient httpClient = VerifySsl ?
            new System.Net.Http.HttpClient() :
            new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler()
            {
               ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual,
               ServerCertificateCustomValidationCallback = System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            });
         var authValue = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
         httpClient.DefaultRequestHeaders.Authorization = authValue;
         httpClient.Timeout = TimeSpan.FromSeconds(Timeout);
         return httpClient;
      }

      static System.Net.Http.HttpContent CreateRequestContent(object data)
      {
         if (data == null)
            return null;
         else if (data is string json)
            return new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
         else if (data is System.IO.FileStream fs)
            return new System.Net.Http.StreamContent(fs) { Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream") } };
         else
            throw new ArgumentException("Invalid data type.");
      }

      static HttpResponse MakeResponse(string url, Task<System.Net.Http.HttpResponseMessage> task)
      {
         try
         {
            // Result blocks the calling thread and wraps any failure of the task in
            // AggregateException.
            return new HttpResponse(task.Result);
         }
         catch (AggregateException ae)
         {
            logger.LogError(ae.ToString());
            // Only the first inner exception is inspected to pick the error code.
            throw new HttpRequestException(url, GetErrorCode(ae.InnerException));
         }
      }

      /// <summary>
      /// For example, a secure-connection failure whose AuthenticationException wraps a
      /// Win32Exception maps to UnsupportedTlsVersion. Without the Win32Exception it maps to
      /// InvalidSslCert.
      /// </summary>
      static HttpRequestError GetErrorCode(Exception e)
      {
         if (e is TaskCanceledException) return HttpRequestError.TimedOut;
         if (!(e is System.Net.Http.HttpRequestException)) return HttpRequestError.Misc;
         Exception inner;
         var se = e as System.Net.Http.HttpRequestException;
         switch (se.HttpRequestError)
         {
            case System.Net.Http.HttpRequestError.ConnectionError:
               return HttpRequestError.UnreachableHost;
            case System.Net.Http.HttpRequestError.SecureConnectionError:
               inner = se.InnerException;
               if (!(inner is System.Security.Authentication.AuthenticationException)) return HttpRequestError.Misc;
               else if (inner.InnerException is System.ComponentModel.Win32Exception) return HttpRequestError.UnsupportedTlsVersion;
               else return HttpRequestError.InvalidSslCert;
            default:
               return HttpRequestError.Misc;
         }
      }

      private static readonly Microsoft.Extensions.Logging.ILogger logger = Application.GetLogger<Utils.HttpClient>();
   }
}
