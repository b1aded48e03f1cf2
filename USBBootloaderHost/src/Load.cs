/*
 * Declares an empty class with no members, so it holds no state or behavior.
 */
namespace USBBootloaderHost.Load_Bootloader
{
    public class Load
    {
    }
}
