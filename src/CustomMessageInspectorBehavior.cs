/*
 * Service attribute that, when the host applies dispatch behaviors, creates the given inspector
 * type through its parameterless constructor. It then registers that one instance on every
 * endpoint of every channel dispatcher, so the same inspector sees the messages of all endpoints.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

using CDDataService.Crypto;
using CDNetWrapper;


namespace CDDataService
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomMessageInspectorBehavior : Attribute, IServiceBehavior
    {
        private Type inspectorType;

        public CustomMessageInspectorBehavior(Type inspectorType)
        {
            this.inspectorType = inspectorType;
        }

        void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // A type that does not implement IDispatchMessageInspector fails this cast with
            // InvalidCastException while the host is opening, not when the attribute is applied.
            IDispatchMessageInspector inspector = (IDispatchMessageInspector)Activator.CreateInstance(this.inspectorType);
            foreach (ChannelDispatcher channelDisp in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher epDisp in channelDisp.Endpoints)
                {
                    epDisp.DispatchRuntime.MessageInspectors.Add(inspector);
                }
            }
        }


        void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
