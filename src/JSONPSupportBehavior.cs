/*
 * Two service behaviors, usable as attributes on a service class, attach a message inspector to
 * each endpoint of each channel dispatcher when WCF applies dispatch behaviors.
 * CustomMessageInspectorBehavior builds its inspector from a type given in the attribute.
 * JSONPSupportBehaviorAttribute adds a JSONPSupportInspector. The other interface members of both
 * do nothing.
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
    public class CustomMessageInspectorBehavior : Attribute, IServiceBehavior
    {
        Type inspectorType;

        public CustomMessageInspectorBehavior(Type inspectorType)
        {
            this.inspectorType = inspectorType;
        }

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // inspectorType must have a public parameterless constructor and implement
            // IDispatchMessageInspector, or this throws; one instance is shared by all endpoints,
            // so any state it keeps is shared too.
            var inspector = (IDispatchMessageInspector)Activator.CreateInstance(inspectorType);

            foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                // The cast expects each dispatcher to be a ChannelDispatcher; any other kind
                // throws InvalidCastException.
                foreach (EndpointDispatcher edp in ((ChannelDispatcher)channelDispatcherBase).Endpoints)
                    edp.DispatchRuntime.MessageInspectors.Add(inspector);
            }
        }

        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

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
                // Unlike the generic behavior, each endpoint gets its own inspector instance.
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
