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

            // The reply's bytes as the web encoder writes them; under Mono a raw body can't be read
            // as XML.
            MemoryStream json = new MemoryStream();
            new WebMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder.WriteMessage(reply, json);
            string body = callback + "(" + Encoding.UTF8.GetString(json.ToArray()) + ")";
            // A raw body is one Binary element holding the bytes in base64.
            Message jsonp = Message.CreateMessage(MessageVersion.None, "", XmlReader.Create(new StringReader(
                "<Binary>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(body)) + "</Binary>")));
            jsonp.Properties.CopyProperties(reply.Properties);
            // Mono's web encoder writes raw only the messages it made itself, but writes the text of
            // this property as the whole body.
            jsonp.Properties["618BC2B0-38AA-21A3-DB4A-404FC87B9B11"] = body;
            ((HttpResponseMessageProperty)jsonp.Properties[HttpResponseMessageProperty.Name])
                .Headers[HttpResponseHeader.ContentType] = "application/javascript";
            reply = jsonp;
        }
    }
}
