/*
 * Turns a request that got no answer into an error for the client. The exception keeps the URL and
 * the error kind, and GetErrorResponse maps each known kind to a fixed code and message.
 */
using System;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Utils
{
   /// <summary>
   /// A request of <see cref="HttpClient"/> that got no answer.
   /// </summary>
   public class HttpRequestException : Exception
   {
      public HttpRequestException(string url, HttpRequestError error)
         : base($"HTTP request failed: {error}.")
      {
         Url = url;
         Error = error;
      }

      public string Url { get; }
      public HttpRequestError Error { get; }

      /// <summary>
      /// Leaves out the type name and message, giving only the error name and then the stack trace.
      /// </summary>
      public override string ToString() => $"{Error}\n{StackTrace}";

      /// <summary>
      /// Each error has its own code, from 0xFF00 up.
      /// </summary>
      public ErrorResponse GetErrorResponse()
      {
         // For example, TimedOut gives code 0xFF04 (65284) with the timeout message.
         switch (Error)
         {
            case HttpRequestError.Misc:
               // The nested initializer sets properties on the Error object that ErrorResponse
               // already holds, so that object must not be null.
               return new ErrorResponse { Error = { Code = 0xFF00, Message = "An unexpected error occurred." } };
            case HttpRequestError.UnreachableHost:
               return new ErrorResponse { Error = { Code = 0xFF01, Message = "The specified host is unreachable." } };
            case HttpRequestError.InvalidSslCert:
               return new ErrorResponse { Error = { Code = 0xFF02, Message = "The remote certificate is invalid." } };
            case HttpRequestError.UnsupportedTlsVersion:
               return new ErrorResponse { Error = { Code = 0xFF03, Message = "The TLS protocol version is not supported." } };
            case HttpRequestError.TimedOut:
               return new ErrorResponse { Error = { Code = 0xFF04, Message = "The API request timed out." } };
            default:
               // An error value with no case here throws instead of producing a response.
               throw new AssertionFailedException(Error);
         }
      }
   }
}
