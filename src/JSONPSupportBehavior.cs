/*
 * A service behavior, usable as an attribute on a service class, attaches a message inspector to
 * each endpoint of each channel dispatcher when WCF applies dispatch behaviors.
 * JSONPSupportBehaviorAttribute adds a JSONPSupportInspector. The other interface members do
 * nothing. CustomMessageInspectorBehavior, which builds its inspector from a type given in the
 * attribute, is in CustomMessageInspectorBehavior.cs.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CDDataService
{
    [AttributeUsage(AttributeTargets.Class)]
    public class JSONPSupportBehaviorAttribute : Attribute, IServiceBehavior
    {
        #region IServiceBehavior Members

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase cdb in serviceHostBase.ChannelDispatchers)
            {
                // Unlike CustomMessageInspectorBehavior, each endpoint gets its own inspector instance.
                foreach (EndpointDispatcher ep in ((ChannelDispatcher)cdb).Endpoints)
                    ep.DispatchRuntime.MessageInspectors.Add(new JSONPSupportInspector());
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        #endregion
    }    
}
