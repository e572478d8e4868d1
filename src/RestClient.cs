/*
 * Sends HTTP requests for COM callers and returns the response body as bytes. The caller sets
 * EndPoint, and optionally Timeout, a client certificate and certificate-check behavior. Get, Put,
 * Post and Delete, their V2 forms with header arrays, and HttpRequest for any verb all go to
 * CallRequest. CallRequest adds the query string, sends the request, decompresses the reply and
 * reads the body. Errors are stored as an Exception in LastError next to the last status code and
 * description, not thrown, so callers check HasError after each call. The constructor and
 * SetSecurityProtocol change the process-wide protocol set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Services3.Security.Tokens;
using System.Xml;

namespace MainProxy
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("89439AD1-756F-4f9c-BFB4-18236F63252A")]
    [ComVisible(true)]
    public class RestClient
    {
        public RestClient()
        {
            // Adds flags to whatever is already enabled. Existing flags stay, since the setting is
            // shared by the whole process.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11;
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Null means default certificate validation. CallRequest assigns it to every request.
        /// </summary>
        private RemoteCertificateValidationCallback certificateValidationCallback;

        public void SetIgnorePolicyErrors(bool ignore)
        {
            // https://stackoverflow.com/questions/34024137/dotnet-framework-and-mozilla-policy-error
            // only this client's requests, not the whole process
            certificateValidationCallback = null;
            // Resetting to null first means false restores default validation, and repeated true
            // calls do not stack handlers.
            if (ignore)
            {
                certificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => { return true; };
            }        
        }

        public string EndPoint { get; set; }

        public int Timeout { get; set; }

        public void SetEndPoint(string endPoint)
        {
            // Removes at most one trailing slash: "x/y/" becomes "x/y", while "x/y//" keeps one
            // slash.
            EndPoint = endPoint.EndsWith("/") ? endPoint.Substring(0, endPoint.Length - 1) : endPoint;
        }

        /// <summary>
        /// 0 means no client certificate. SetCertificateKeyBinary sets 1, and from then on each
        /// request loads the certificate from the stored bytes and password.
        /// </summary>
        private int certType = 0;
        private byte[] certificateKeyData;
        private string certificatePwd;

        public void SetCertificateKeyBinary(byte[] keyData, string password)
        {
            certificateKeyData = keyData;
            certificatePwd = password;
            certType = 1;
        }

        public bool SetSecurityProtocol(string securityProtocolType)
        {
        
            try
            {
                // Each recognised name ORs its flag into the process-wide set, so protocols
                // accumulate and none is removed here. Unknown names change nothing and still
                // return true, while a flag the platform rejects throws and gives false.
                switch (securityProtocolType.ToUpper())
                {
                    case "SSL3":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Ssl3;
                        break;
                    case "TLS":
                    case "1.0":
                    case "TLS10":
                    case "TLS1.0":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls;
                        break;
                    case "1.1":
                    case "TLS11":
                    case "TLS1.1":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11;
                        break;
                    case "1.2":
                    case "TLS12":
                    case "TLS1.2":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                        break;
                    case "DEF":
                    case "DEFAULT":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.SystemDefault;
                        break;
                    case "1.3":
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls13;
                        break;
                }
               
                return true;
            }
            catch(System.Exception ex)
            {
                this.LastError = ex;
                return false;
            }
        }
        public byte[]  Get(string parameters)
        {
            // Get, Put, Post and Delete are shorthands for their V2 forms with no extra headers.
            return GetV2(parameters,null,null);
        }

        public byte[] GetV2(string parameters, string[] headerKeys,string[] headerValues)
        {
            string responseHeaders = "";
            return CallRequest(parameters, RestHttpVerb.GET, null, String.Empty, headerKeys, headerValues, ref responseHeaders);
        }

        public byte[] Put(string parameters, byte[] postData, string contentType)
        {
            return PutV2(parameters, postData, contentType, null, null);
        }

        public byte[] PutV2(string parameters, byte[] postData, string contentType, string[] headerKeys, string[] headerValues)
        {
            string responseHeaders = "";
            return CallRequest(parameters, RestHttpVerb.PUT, postData, contentType, headerKeys, headerValues, ref responseHeaders);
        }

        public byte[] Post(string parameters, byte[] postData, string contentType)
        {
            return PostV2(parameters, postData, contentType, null, null);
        }

        public byte[] PostV2(string parameters, byte[] postData, string contentType, string[] headerKeys, string[] headerValues)
        {
            string responseHeaders = "";
            return CallRequest(parameters, RestHttpVerb.POST, postData, contentType, headerKeys, headerValues, ref responseHeaders);
        }


        public byte[] HttpRequest(string httpVerb, string parameters, byte[] postData, string contentType, string[] headerKeys, string[] headerValues, ref string responseHeaders)
        {
            // The verb is upper-cased and matched against RestHttpVerb names. An unknown name
            // makes Enum.Parse throw ArgumentException.
            var method = (RestHttpVerb)Enum.Parse(typeof(RestHttpVerb), httpVerb.ToUpper());
            return CallRequest(parameters, method, postData, contentType, headerKeys, headerValues, ref responseHeaders);
        }

        public byte[] Delete(string parameters)
        {
            return DeleteV2(parameters,null,null);
        }

        public byte[] DeleteV2(string parameters, string[] headerKeys, string[] headerValues)
        {
            string responseHeaders = "";
            return CallRequest(parameters, RestHttpVerb.DELETE, null, String.Empty, headerKeys, headerValues, ref responseHeaders);
        }

        /// <summary>
        /// Builds a WS-Security UsernameToken and returns its XML, so callers can place it
        /// themselves. PasswordOption is the integer value of the WSE PasswordOption enum.
        /// </summary>
        public string GetUsernameToken(string username, string password,int PasswordOption)
        {
            UsernameToken token = new UsernameToken(username, password, (Microsoft.Web.Services3.Security.Tokens.PasswordOption)PasswordOption);
            XmlDocument doc = new XmlDocument();
            return token.GetXml(doc).OuterXml;
        }

        /// <summary>
        /// Returns the body bytes on success. On a non-2xx status it still returns the body it
        /// read, with LastError set. Any other failure returns an empty array. LastHttpStatusCode
        /// stays 0 when no response arrived.
        /// </summary>
        private byte[] CallRequest(string parameters, RestHttpVerb method, byte[] postData, string contentType,
                                 string[] headerKeys, string[] headerValues, ref string responseHeaders)
        {
            ClearError();
            LastHttpStatusCode = 0;
            LastHttpStatusDescription = "";

            HttpWebResponse response = null;

            byte[] responseArray = null;
            try
            {

                // parameters is the query string without '?' and is not escaped here. Example:
                // EndPoint "x/y" with "a=1" gives "x/y?a=1".
                string fullUri = string.IsNullOrEmpty(parameters) ? EndPoint : string.Format("{0}?{1}", EndPoint, parameters);

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(fullUri);


                if(certType == 1)
                {
                    request.ClientCertificates.Add(new X509Certificate2(certificateKeyData, certificatePwd));
                }          

                // Timeout is in milliseconds. 0 or less keeps the request's own default.
                if (Timeout > 0)
                {
                    request.Timeout = Timeout;
                }

                request.ServerCertificateValidationCallback = certificateValidationCallback;
                request.Method = method.ToString();
                if (headerKeys != null && headerValues != null)
                {
                    // Keys and values pair up by index, so arrays of different length are
                    // rejected. If either array is null, no headers are added.
                    if (headerKeys.Length != headerValues.Length)
                    {
                        throw new ArgumentException("Két tömb mérete nem egyezik meg!");
                    }

                    for(int i = 0; i< headerKeys.Length; i++)
                    {
                        // Accept is a restricted header that Headers.Add refuses, so it goes
                        // through the property. Other restricted names passed here would throw.
                        if(headerKeys[i].ToLower() == "accept")
                        {
                            request.Accept = headerValues[i];
                        }
                        else
                        {
                            request.Headers.Add(headerKeys[i], headerValues[i]);
                        }
                    }
                }

                if (postData != null && postData.Length>0)
                {             
                    // ContentType and ContentLength must be set before GetRequestStream. A request
                    // with no body sends no content type.
                    request.ContentType = contentType; 
                    request.ContentLength = postData.Length;
                    using (Stream writeStream = request.GetRequestStream())
                    {
                        writeStream.Write(postData, 0, postData.Length);
                    }
                }
                else if(method == RestHttpVerb.POST)
                {   // post esetén intermediate proxy a ContentLength-re vár
                    request.ContentLength = 0;
                }

                try
                {             
                    response = (HttpWebResponse)request.GetResponse();
                    if (response == null)
                    {
                        throw new Exception(string.Format("{0} request failed! Nem jött HTTP válasz a kiszolgálótól!", fullUri));
                    }
                }
                catch (WebException webExc)
                {
                    // HTTP hiba esetén nem dob WebException-t a GetResponse()
                    // hanem a Response tag-jében visszatér implement-ált IHttpWebResponse
                    response = (HttpWebResponse)webExc.Response;
                    if (response == null)
                    {
                        //connection error, rethrow exception
                        throw webExc;
                    }
                }

                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        System.IO.Stream stream = responseStream;
                        // Compares the whole header value exactly, so a gzip or deflate body is
                        // decoded, and any other value is read as it arrives.
                        if (response.Headers["Content-Encoding"] == "gzip")
                        {
                            stream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                        }

                        if (response.Headers["Content-Encoding"] == "deflate")
                        {
                            stream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                        }

                        // Disposing a decompression wrapper also disposes the responseStream
                        // beneath it.
                        using (stream)
                        {               
                            using (MemoryStream ms = new MemoryStream())
                            {                               
                                byte[] buffer = new byte[1024];
                                int dataRead;
                                // Reads in 1 KB chunks until Read returns 0, so the body is read
                                // to its end without relying on ContentLength.
                                while ((dataRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    ms.Write(buffer, 0, dataRead);
                                }
                                responseArray = ms.ToArray();
                               

                            }
                        }
                    }
                }
                
                // WebHeaderCollection.ToString gives one "name: value" line per header, separated
                // by CRLF.
                responseHeaders = response.Headers.ToString();
                this.LastHttpStatusCode = (int)response.StatusCode;
                this.LastHttpStatusDescription = response.StatusDescription;
                // Any status outside 200 to 299, for example 404, raises ApplicationException. The
                // first catch records it and keeps the body already in responseArray.
                if((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                {
                    throw new ApplicationException(string.Format("{0} request failed! HTTP status: {1}", fullUri, response.StatusCode));
                }
            }
            catch (ApplicationException aex)
            {
                // Caught first so error bodies survive. The general catch below replaces
                // responseArray with an empty array.
                this.LastError = aex;
            }
            catch (Exception ex)
            {                
                this.LastError = ex;
                responseArray = new byte[0];
            }
            finally
            {
                if(response != null)
                {
                    // Runs on every path once a response exists, including error statuses, so the
                    // connection is released.
                    response.Close();
                }
            }
            return responseArray;
        }



        public Exception LastError { get; private set; }

        public int LastHttpStatusCode { get; private set; }

        public string LastHttpStatusDescription { get; private set; }

        public bool HasError
        {
            get { return this.LastError != null; }
        }

        public void ClearError()
        {
            this.LastError = null;
        }

        public string LastErrorFull
        {
            get
            {
                // Outermost first: the top exception's text, then each InnerException's in turn,
                // one after another.
                if (HasError)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine(LastError.ToString());
                    Exception inner = LastError.InnerException;
                    while (inner != null)
                    {
                        sb.AppendLine(inner.ToString());
                        inner = inner.InnerException;
                    }
                    return sb.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string securityProtocols()
        {
            // Returns the enabled flags as enum names, for example "Tls11, Tls12".
            return System.Net.ServicePointManager.SecurityProtocol.ToString();
        }
    }
}
