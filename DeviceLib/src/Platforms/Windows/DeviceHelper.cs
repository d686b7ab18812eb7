/*
 * Declares an empty public class with no members.
 */
using Windows.Foundation;

namespace com.maui.devices
{
    public class DeviceHelper
    {
    }


}
