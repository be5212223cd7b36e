using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;

namespace Messenger.Controllers
{
    public static class LoggerHandlerMethod
    {
        public static string Url(this HttpRequest request)
            => $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString}";

        /// <summary>
        /// Concatenates the route values with no separators, and any missing value becomes empty.
        /// For example, Area "", Controller "Home", Action "Index" gives "HomeIndex".
        /// </summary>
        public static string getUrl(RouteValueDictionary routeValues)
        {
            return (routeValues["Area"] ?? "").ToString() + (routeValues["Controller"] ?? "").ToString() + (routeValues["Action"] ?? "").ToString() + (routeValues["RedirectUrl"] ?? "").ToString();
        }

        /// <summary>
        /// Gives the client IP, then the first two addresses of the server host, each joined with
        /// '-'. Failures are swallowed, so a partial string such as just the client IP can be
        /// returned.
        /// </summary>
        public static string GetIp(HttpRequest request)
        {
            string myIP = "";
            try
            {
                myIP = request.HttpContext.Connection.RemoteIpAddress.ToString();
            }
            catch (Exception)
            {
            }
            try
            {
                IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());

                // If the host has only one address, AddressList[1] throws after the first address
                // has already been appended.
                myIP = myIP + '-' + ipHostInfo.AddressList[0].ToString();
                myIP = myIP + '-' + ipHostInfo.AddressList[1].ToString();
            }
            catch (Exception)
            {

            }
            return myIP;
        }

        /// <summary>
        /// Reports the server's OS description, not the client's. The User-Agent is used only if
        /// the runtime lookup throws.
        /// </summary>
        public static string GetOS(HttpRequest request)
        {
            try
            {
                return RuntimeInformation.OSDescription;
            }
            catch (Exception)
            {
                var userAgent = request.Headers["User-Agent"];
                return userAgent[0];
            }
        }

        /// <summary>
        /// Produces the full User-Agent text followed by '-' and its first value. With a single
        /// header value, the agent string appears twice.
        /// </summary>
        public static string GetBrowser(HttpRequest request)
        {
            string MyBrowser = "";
            try
            {
                var userAgent = request.Headers["User-Agent"];
                MyBrowser = userAgent.ToString();
            }
            catch (Exception)
            {
            }
            try
            {
                var userAgent = request.Headers["User-Agent"];
                MyBrowser = MyBrowser + '-' + userAgent[0];
            }
            catch (Exception)
            {
            }
            return MyBrowser;
        }
        
        
        /// <summary>
        /// Flattens form fields and top-level JSON properties into "key:value" pairs separated by
        /// commas. Any key containing "password" is dropped. Every error is swallowed and yields
        /// whatever was collected so far.
        /// </summary>
        public static string PostedParam(HttpRequest request)
        {
            string
            _data = "";
            /* Get Request Key value Saving*/
            try
            {
                if (request.ContentType != null)
                {
                    // Reading request.Form buffers the form, so the action can still bind it.
                    if (request.ContentType.ToLower().Contains("application/x-www-form-urlencoded") || request.ContentType.ToLower().Contains("multipart/form-data"))
                    {
                        foreach (var pair in request.Form)
                        {
                            if (!IsPasswordField(pair.Key))
                                _data += pair.Key + ":" + pair.Value + ",";
                        }
                        if (_data.Length > 0)
                        {
                            // Removes the trailing comma from the last pair.
                            _data = _data.Substring(0, _data.Length - 1);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            /* Get Body object data Saving*/
            try
            {
                var bodyStream = request.Body;
                if (request.ContentType != null && request.ContentType.ToLower().Contains("application/json"))
                {
                    using (StreamReader reader = new StreamReader(bodyStream, leaveOpen: true))
                    {
                        // Only a non-seekable body is read. EnableBuffering makes it rewindable,
                        // and the position is reset so the action can read the JSON again.
                        if (bodyStream != Stream.Null && !bodyStream.CanSeek)
                        {
                            request.EnableBuffering();
                            request.Body.Position = 0;
                            var bodyAsText = reader.ReadToEnd();
                            request.Body.Position = 0;
                            // A body that is not a JSON object, such as an array, adds no pairs.
                            var result = JsonConvert.DeserializeObject(bodyAsText) as JObject;
                            if (result != null)
                            {
                                foreach (var child in result.Children())
                                {
                                    if (child is JProperty)
                                    {
                                        JProperty _childAsProperty = child as JProperty;
                                        if (_childAsProperty.Name != null && _childAsProperty.Value != null && !IsPasswordField(_childAsProperty.Name))
                                            _data += _childAsProperty.Name + ":" + _childAsProperty.Value?.ToString() + ",";
                                    }
                                }
                                if (_data.Length > 0)
                                {
                                    _data = _data.Substring(0, _data.Length - 1);
                                }
                            }

                            //now body stream reset waleading issue
                            var requestData = Encoding.UTF8.GetBytes(bodyAsText);
                            // Replacing the body with a fresh stream gives later readers the full
                            // text, because the reader has consumed the original stream.
                            request.Body = new MemoryStream(requestData);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return _data;
        }

        /// <summary>
        /// This is a case-insensitive substring match, so "NewPassword" and "passwordHint" are both
        /// excluded.
        /// </summary>
        private static bool IsPasswordField(string key)
            => key != null && key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;

    }
}
