/*
 * Stores one value of type T per WCF operation: Create attaches it to the current
 * OperationContext, and Current reads it back within that same operation.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace CDDataService
{
    public class OperationContextExtension<T> : IExtension<OperationContext>
    {
        private T data;

        void IExtension<OperationContext>.Attach(OperationContext op)
        {
        }

        void IExtension<OperationContext>.Detach(OperationContext op)
        {
        }

        private OperationContextExtension(T data)
        {
            this.data = data;
        }

        public static T Current
        {
            get
            {
                // Throws NullReferenceException when there is no OperationContext or when Create
                // was not called for T in this operation.
                return OperationContext.Current.Extensions.Find<OperationContextExtension<T>>().data;
            }
        }

        public static void Create(T data)
        {
            OperationContext.Current.Extensions.Add(new OperationContextExtension<T>(data));
        }
    }
}
