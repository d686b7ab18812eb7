using Windows.Foundation;
using Windows.Graphics.Display;

namespace com.maui.devices
{
    public class PlatformClass1
    {
    }


}
