using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml;

namespace CDDataService
{
    /// <summary>
    /// Turns a request with the query option $callback=name into a JSON request without that
    /// option, and wraps its JSON reply as name(json) with a JavaScript content type.
    /// </summary>
    public class JSONPSupportInspector : IDispatchMessageInspector
    {
        /// <returns>The callback name, handed back to BeforeSendReply, or null.</returns>
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            UriBuilder uri = new UriBuilder(request.Headers.To);
            string callback = null;
            List<string> options = new List<string>();
            foreach (string option in uri.Query.TrimStart('?').Split('&'))
            {
                if (Uri.UnescapeDataString(option).StartsWith("$callback="))
                {
                    callback = Uri.UnescapeDataString(option).Substring("$callback=".Length);
                }
                else if (option.Length > 0)
                {
                    options.Add(option);
                }
            }
            if (callback == null)
            {
                return null;
            }

            uri.Query = string.Join("&", options);
            request.Headers.To = uri.Uri;
            HttpRequestMessageProperty http = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            http.Headers[HttpRequestHeader.Accept] = "application/json";
            return callback;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            string callback = correlationState as string;
            if (callback == null)
            {
                return;
            }

            // A raw reply body reads as one Binary element holding the bytes in base64.
            XmlDictionaryReader reader = reply.GetReaderAtBodyContents();
            reader.ReadStartElement("Binary");
            string json = Encoding.UTF8.GetString(reader.ReadContentAsBase64());
            byte[] body = Encoding.UTF8.GetBytes(callback + "(" + json + ")");
            Message jsonp = Message.CreateMessage(MessageVersion.None, "", XmlReader.Create(
                new StringReader("<Binary>" + Convert.ToBase64String(body) + "</Binary>")));
            jsonp.Properties.CopyProperties(reply.Properties);
            ((HttpResponseMessageProperty)jsonp.Properties[HttpResponseMessageProperty.Name])
                .Headers[HttpResponseHeader.ContentType] = "application/javascript";
            reply = jsonp;
        }
    }
}
