namespace MelsaVex.Provider.DataType
{
    public enum ISBNHUProviderType
    {
        ConfiguratorProvider
    }

    /// <summary>
    /// What a configuration request is about; the providers here take none of it.
    /// </summary>
    public class ConfigureContext
    {
    }
}
