namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Registry keys under HKEY_LOCAL_MACHINE that settings are read from.
    /// </summary>
    public enum RegistrySettingCatalog
    {
        /// <summary>
        /// SOFTWARE\MelsaVex\ProdRegCS
        /// </summary>
        SettingRoot
    }

    public class VersionSubkey
    {
        // Version the product was upgraded from, for example "1.5.0.1234"
        public const string UpgradeFromVersion = "UpgradeFromVersion";
    }
}
