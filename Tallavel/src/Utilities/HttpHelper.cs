/*
 * Sends HTTP requests and file downloads through one shared HttpClient, with Send and Download
 * held as replaceable delegates that Reset points back at the built-in versions. Every verb method
 * goes through ConstructRequest, which refuses non-https URIs unless requireHttps is false and
 * then calls Send. SendDefault builds the message, blocks under a one-minute cancellation token
 * and passes each exchange to the file log. The certificate callback stores each host's public key
 * in Certs, and GetPublicKey later returns it as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NLog;
using NLog.Layouts;
using Tallavel.Exceptions;
using Tallavel.Logging;
using Tallavel.Utilities.Api;
using Tallavel.Utilities.JSON;

namespace Tallavel.Utilities
{
  public class HttpHelper
  {
    public static readonly TimeSpan HttpTimeout = TimeSpan.FromMinutes(1);
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private static readonly HttpClient _client;

    /// <summary>
    /// Send hook taking (uri, payload, contentType, method); every verb method calls through it,
    /// and Reset sets it back to SendDefault.
    /// </summary>
    public static Func<string, string, string, string, HttpResponseMessage> Send;
    /// <summary>
    /// Download hook taking (url, destination path) and returning the saved path or null; Reset
    /// sets it back to DownloadDefault.
    /// </summary>
    public static Func<string, string, string> Download;

    /// <summary>
    /// Public key bytes per host, filled during TLS handshakes; the first key seen for a host is
    /// kept and later ones are ignored.
    /// </summary>
    public static Dictionary<string, byte[]> Certs = new Dictionary<string, byte[]>();

    static HttpHelper()
    {
      var handler = new WebRequestHandler();
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      handler.ServerCertificateValidationCallback = ValidateServerCertificate;
      // The client timeout is twice HttpTimeout (120 seconds), so the 60-second token set in
      // SendDefault normally ends a slow request first.
      _client = new HttpClient(handler)
      {
        Timeout = TimeSpan.FromSeconds(HttpTimeout.TotalSeconds * 2 )
      };
      _client.DefaultRequestHeaders.Add("User-Agent", "TallavelAgentShell/" + ApiVersionManager.GetVersionString(ApiVersionManager.CurrentVersion));
      Reset();
    }

    private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      var request = (sender as HttpWebRequest);
      // Keys are stored only when the sender is an HttpWebRequest, and they are stored even if the
      // certificate then fails; the return value still rejects any policy error.
      if(request != null && !Certs.ContainsKey(request.Host))
      {
        Certs.Add(request.Host, certificate.GetPublicKey());
      }
      return sslPolicyErrors == SslPolicyErrors.None;
    }

    public static string BuildParams(IDictionary<string, object> parameters)
    {
      if (parameters == null || parameters.Count == 0)
      {
        return "";
      }
      // Joins key=value pairs with '&' and escapes the whole string once; {a:1, b:"x y"} gives
      // "?a=1&b=x%20y". Null or empty input gives an empty string, so the result can always be
      // appended to a URI.
      return "?" +
          Uri.EscapeUriString(string.Join("&",
          parameters.
            Select(entry => string.Format("{0}={1}", entry.Key, entry.Value)).
            ToArray()));
    }

    public static HttpResponseMessage HttpDelete(string uri, string payload,
      string contentType = "application/json", bool requireHttps = true)
    {
      return ConstructRequest(uri, payload, contentType, "DELETE", requireHttps);
    }

    public static string HttpDownload(string uri, string filename, IDictionary<string, object> parameters = null)
    {
      try
      {
        // The file goes to an updates folder under the working directory, and an older file of the
        // same name is deleted first; any failure is logged and yields null instead of an
        // exception.
        var updateDir = Path.Combine(Directory.GetCurrentDirectory(), "updates");
        var downloadloc = Path.Combine(updateDir, filename);
        if (!IoUtility.DirectoryExists(updateDir))
        {
          IoUtility.DirectoryCreate(updateDir, false);
        }
        if (IoUtility.FileExists(downloadloc))
        {
          IoUtility.FileDelete(downloadloc);
        }
        return Download(uri + BuildParams(parameters), downloadloc);
      }
      catch (Exception ex)
      {
        TelemetryApi.Instance.SendException(ex);
        _logger.Error(ex, "Error while downloading file from '{0}'", uri);
      }
      return null;
    }

    public static HttpResponseMessage HttpGet(string uri, IDictionary<string, object> parameters,
      string contentType = "application/json", bool requireHttps = true)
    {
      return ConstructRequest(uri, BuildParams(parameters), contentType, "GET", requireHttps);
    }

    public static HttpResponseMessage HttpPatch(string uri, string payload,
      string contentType = "application/json", bool requireHttps = true)
    {
      return ConstructRequest(uri, payload, contentType, "PATCH", requireHttps);
    }

    public static HttpResponseMessage HttpPatch(string uri, IDictionary<string, object> payload, string contentType = "application/json", bool requireHttps = true)
    {
      return HttpPatch(uri, TallavelJsonConverter.ToJson(payload), contentType, requireHttps);
    }

    public static HttpResponseMessage HttpPost(string uri, string payload,
      string contentType = "application/json", bool requireHttps = true)
    {
      return ConstructRequest(uri, payload, contentType, "POST", requireHttps);
    }

    public static HttpResponseMessage HttpPost(string uri, IDictionary<string, object> payload,
      string contentType = "application/json", bool requireHttps = true)
    {
      return HttpPost(uri, TallavelJsonConverter.ToJson(payload), contentType, requireHttps);
    }

    public static HttpResponseMessage HttpPut(string uri, string payload,
      string contentType = "application/json", bool requireHttps = true)
    {
      return ConstructRequest(uri, payload, contentType, "PUT", requireHttps);
    }

    public static void Reset()
    {
      Send = SendDefault;
      Download = DownloadDefault;
    }

    private static HttpRequestMessage BuildRequest(string uri, string payload, string contentType, HttpMethod httpMethod)
    {
      if (string.IsNullOrEmpty(uri))
      {
        throw new ArgumentNullException("uri");
      }
      try
      {
        // For GET the payload slot holds the query string, so uri + payload is the full address
        // and no body is sent; other methods send payload as StringContent with the given media
        // type.
        if (httpMethod == HttpMethod.Get)
        {
          return new HttpRequestMessage(httpMethod, uri + payload);
        }
        var content = new StringContent(payload);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        return new HttpRequestMessage(httpMethod, uri) { Content = content };
      }
      catch (Exception ex)
      {
        TelemetryApi.Instance.SendException(ex);
        _logger.Error(ex, "Error Building Request for Uri:{0}; Payload:{1}", uri, payload);
        throw;
      }
    }

    private static HttpResponseMessage ConstructRequest(string uri, string payload, string contentType, string method, bool requireHttps)
    {

      // The https check is a case-insensitive prefix test on the URI string; with requireHttps
      // false, any scheme reaches Send.
      if(!requireHttps || ValidateHttps(uri))
      {
        return Send(uri, payload, contentType, method);
      }
      throw new InsecureUriException("HTTPS is required!");
    }

    private static string DownloadDefault(string url, string downloadPath)
    {
      using (var client = new WebClient())
      {
        client.DownloadFile(url, downloadPath);
        if(File.Exists(downloadPath))
        {
          return downloadPath;
        }
      }
      return null;
    }

    private static HttpResponseMessage SendDefault(string uri, string payload, string contentType, string method)
    {

      var httpMethod = new HttpMethod(method);
      // The token cancels after HttpTimeout (one minute); .Result then blocks this thread until a
      // response or the cancellation arrives.
      var tmpCTokenSource = new CancellationTokenSource(HttpTimeout);
      var token = tmpCTokenSource.Token;

      HttpResponseMessage response = null;
      Exception returnException = null;
      using (var request = BuildRequest(uri, payload, contentType, httpMethod))
      {
        try
        {
          response = _client.SendAsync(request, token).Result;
          if (response == null)
          {
            throw new EndpointUnreachableException("HttpHelper failed to send a request to {0}", uri);
          }
          return response;
        }
        catch (AggregateException ae)
        {
          _logger.Error("Aggregate exception from a request to {0}", uri);
          // Blocking on .Result wraps failures in an AggregateException, so the inner exception,
          // such as a cancellation, is rethrown for callers to see.
          throw ae.InnerException ?? ae;
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "Error occured during http request:");
          returnException = ex;
          throw;
        }
        finally
        {
          // This runs on both success and failure, so every request reaches the file log with
          // whatever response and exception were recorded, plus the payload.
          LogFile.DumpFileLog(response, returnException, payload);
        }
      }
    }

    private static bool ValidateHttps(string uri)
    {
      if(uri.ToLower().StartsWith("https://"))
      {
        return true;
      }
      return false;
    }

    public static bool IsFiveHundred(HttpResponseMessage resp)
    {
      if (resp == null)
      {
        return false;
      }
      var status = (int)resp.StatusCode;
      // Any 5xx status counts, for example 503; a null response gives false.
      return (status >= 500 && status < 600);
    }

    public static string GetPublicKey(HttpResponseMessage response)
    {
      // The lookup uses the URI's Authority against the request.Host keys saved during the
      // handshake; a host with no saved key returns null.
      var host = response.RequestMessage.RequestUri.Authority;

      if(Certs.ContainsKey(host))
      {
        byte[] publicKeyBytes = DictionaryUtility.GetValue(Certs, host, null);
        return publicKeyBytes == null ? null : Convert.ToBase64String(publicKeyBytes);
      }
      _logger.Error("We shouldn't be able to get here in the code path. This means that someone was doing something malicious");
      return null;
    }
  }
}
