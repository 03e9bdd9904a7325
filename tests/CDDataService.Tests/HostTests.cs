/*
 * Opens real hosts on local ports. The first serves ItemsService over HTTPS with credentials that
 * SettingsValidator accepts, then fetches item 2. The second hosts EchoService over plain HTTP,
 * with CustomMessageInspectorBehavior wrapping CountingInspector. It checks that the inspector
 * runs once per request and that OperationContextExtension returns the value set earlier in the
 * same operation.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;
using Xunit;

// The hosts share ports and the items, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDDataService.Tests
{
    public class HostTests
    {
        [Fact]
        public void ServesTheItemsOverHttps()
        {
            using (new Host.ServiceHost(typeof(ItemsService), 8443, "CDDataService", new SettingsValidator("cduser", "cdpassword")))
            {
                WebClient client = new WebClient { Credentials = new NetworkCredential("cduser", "cdpassword") };
                Assert.Contains("\"Name\":\"Book\"", client.DownloadString("https://localhost:8443/CDDataService/Items(2)"));
            }
        }

        [Fact]
        public void InspectorOfTheBehaviorSeesEachRequestAndTheExtensionKeepsOneValueAnOperation()
        {
            using (WebServiceHost host = new WebServiceHost(typeof(EchoService), new Uri("http://localhost:8099/echo")))
            {
                host.Description.Behaviors.Add(new CustomMessageInspectorBehavior(typeof(CountingInspector)));
                host.Open();
                WebClient client = new WebClient();
                // WebGet replies in XML by default, so the echoed string sits between tags.
                Assert.Contains(">a<", client.DownloadString("http://localhost:8099/echo/a"));
                Assert.Contains(">b<", client.DownloadString("http://localhost:8099/echo/b"));
                // Requests is static and never reset, so two is right only if no other request
                // reached CountingInspector in this process.
                Assert.Equal(2, CountingInspector.Requests);
            }
        }
    }

    [ServiceContract]
    public class EchoService
    {
        [OperationContract, WebGet(UriTemplate = "{text}")]
        public string Echo(string text)
        {
            OperationContextExtension<string>.Create(text);
            return OperationContextExtension<string>.Current;
        }
    }

    public class CountingInspector : IDispatchMessageInspector
    {
        public static int Requests;

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Interlocked, because requests may be handled on different threads.
            Interlocked.Increment(ref Requests);
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
