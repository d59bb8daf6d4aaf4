namespace Zenratec.Hdp.Timeback.Utils
{
   /// <summary>
   /// The status and body text of an answer of <see cref="HttpClient"/>.
   /// </summary>
   public class HttpResponse
   {
      public HttpResponse(System.Net.Http.HttpResponseMessage response)
      {
         StatusCode = (int)response.StatusCode;
         Content = response.Content.ReadAsStringAsync().Result;
         IsSuccess = response.IsSuccessStatusCode;
      }

      public int StatusCode { get; }
      public string Content { get; }
      public bool IsSuccess { get; }

      public override string ToString() => $"[{StatusCode}] {Content}";
   }
}
