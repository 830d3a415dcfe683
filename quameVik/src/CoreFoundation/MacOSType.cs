/*
 * Names macOS releases as enum constants whose implicit values count up from zero in declaration
 * order.
 */
namespace quameVik.CoreFoundation
{
    public enum MacOSType
    {
        /// <summary>
        /// Value zero, so also the default of any unassigned MacOSType.
        /// </summary>
        MacOS,
        Cheetah,
        Puma,
        Jaguar,
        Panther,
        Tiger,
        Leopard,
        SnowLeopard,
        Lion,
        MountainLion,
        Mavericks,
        Yosemite,
        ElCapitan,
        Sierra,
        HighSierra,
        Mojave,
        Catalina,
        BigSur,
        Monterey,
        Ventura,
        Sonoma,
        Sequoia,
    }
}
