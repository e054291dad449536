/*
 * Names the component kinds that registration and activation calls select by value.
 */
namespace MelsaVex.Provider.ConfigProvider
{
    public enum REGTYPE
    {
        APP = 0,
        USB = 1,
        POWER = 2,
        SWTRACKER = 3,
        UPG1015 = 4,
        UPG1115 = 5,
        AMTPROV = 6,
        APPCHS = 7
    }
}
