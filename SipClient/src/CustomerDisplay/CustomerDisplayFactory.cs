/*
 * Builds the customer display service with Windows slideshow and folder-picker implementations and
 * the content view as its presentation. The view is created after the service and assigned through
 * Presentation because its constructor needs the service, and the FileSlideshowImageSource goes
 * only to the view.
 */
using SipClient.Platforms.Windows;

namespace SipClient.CustomerDisplay;

internal static class CustomerDisplayFactory
{
    /// <summary>
    /// 创建副屏服务，由 CustomerDisplayContentView 作为 ICustomerDisplayView 注入。
    /// </summary>
    public static CustomerDisplayService Create()
    {
        var imageSource = new FileSlideshowImageSource();
        var service = new CustomerDisplayService(
            CreateSurface(),
            CreateSlideshowSource(),
            CreateFolderPicker());
        service.Presentation = CreatePresentation(service, imageSource);

        return service;
    }

    private static ICustomerDisplayView CreatePresentation(CustomerDisplayService service, ISlideshowImageSource imageSource) =>
        new CustomerDisplayContentView(service, imageSource);

    private static ICustomerDisplaySurface CreateSurface() => new CustomerDisplaySurface();

    private static ISlideshowSource CreateSlideshowSource() => new WindowsSlideshowSource();

    private static IFolderPicker CreateFolderPicker() => new WindowsFolderPicker();
}
