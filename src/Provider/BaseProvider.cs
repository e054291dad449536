using MelsaVex.Helper.DataObject;
using MelsaVex.Provider.DataType;

namespace MelsaVex.Provider
{
    /// <summary>
    /// A provider of one kind that the product's service can ask for configuration.
    /// </summary>
    public abstract class BaseProvider
    {
        protected ISBNHUProviderType m_eProviderType;

        protected BaseProvider(ISBNHUProviderType eProviderType)
        {
            m_eProviderType = eProviderType;
        }

        public abstract bool IsProviderAvailable();

        public abstract BaseDataObject GetConfiguration(ConfigureContext context);

        public abstract int SetConfiguration(ConfigureContext context, BaseDataObject dataobj);
    }
}
