/*
 * Turns a stored Printer config into a driver instance chosen by its Category, optionally passing
 * a typed logger resolved from a service provider, and can connect the driver in the same step.
 * Bluetooth configs go to one of two drivers, depending on whether Port holds SppServiceUuid.
 */
using com.maui.devices.printer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace com.maui.devices
{
    public static class PrinterFactory
    {
        private static readonly Guid SppServiceUuid = Guid.Parse("00001101-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Returns the same collection so calls can be chained.
        /// </summary>
        public static IServiceCollection AddPrinterFactory(this IServiceCollection services)
        {
            return services;
        }

        /// <summary>
        /// True only when Port parses as a GUID equal to SppServiceUuid; Guid.TryParse ignores
        /// letter case, so an upper-case form also matches.
        /// </summary>
        private static bool IsSppPrinter(models.Printer config)
        {
            return Guid.TryParse(config.Port, out var guid) && guid == SppServiceUuid;
        }

        public static IPosPrinter? Create(this IServiceProvider provider, models.Printer config)
        {
            ArgumentNullException.ThrowIfNull(config);
            // Category is a plain int, so values outside the four enum members, such as 0 or 5,
            // return null instead of throwing; GetService gives null for a logger that is not
            // registered.
            return config.Category switch
            {
                (int)models.DeviceCategory.Network => new NetworkPosPrinter(config, provider.GetService<ILogger<NetworkPosPrinter>>()),
                (int)models.DeviceCategory.Bluetooth => IsSppPrinter(config)
                    ? new SppBluetoothPosPrinter(config, provider.GetService<ILogger<SppBluetoothPosPrinter>>())
                    : new BluetoothPosPrinter(config, provider.GetService<ILogger<BluetoothPosPrinter>>()),
                (int)models.DeviceCategory.Usb => new UsbPosPrinter(config, provider.GetService<ILogger<UsbPosPrinter>>()),
                (int)models.DeviceCategory.Serial => new SerialPosPrinter(config, provider.GetService<ILogger<SerialPosPrinter>>()),
                _ => null
            };
        }

        /// <summary>
        /// The same mapping without a provider, where every driver gets a null logger.
        /// </summary>
        public static IPosPrinter? Create(models.Printer config)
        {
            ArgumentNullException.ThrowIfNull(config);
            return config.Category switch
            {
                (int)models.DeviceCategory.Network => new NetworkPosPrinter(config, null),
                (int)models.DeviceCategory.Bluetooth => IsSppPrinter(config)
                    ? new SppBluetoothPosPrinter(config, null)
                    : new BluetoothPosPrinter(config, null),
                (int)models.DeviceCategory.Usb => new UsbPosPrinter(config, null),
                (int)models.DeviceCategory.Serial => new SerialPosPrinter(config, null),
                _ => null
            };
        }

        public static async Task<IPosPrinter?> CreateAndConnectAsync(this IServiceProvider provider, models.Printer config, CancellationToken token = default)
        {
            var printer = Create(provider, config);
            if (printer == null) return null;
            // A printer that fails to connect is disposed here, so the caller gets either null or
            // an instance whose connect succeeded, which it then owns and must dispose.
            if (!await printer.ConnectAsync(token))
            {
                printer.Dispose();
                return null;
            }
            return printer;
        }

        public static async Task<IPosPrinter?> CreateAndConnectAsync(models.Printer config, CancellationToken token = default)
        {
            var printer = Create(config);
            if (printer == null) return null;
            if (!await printer.ConnectAsync(token))
            {
                printer.Dispose();
                return null;
            }
            return printer;
        }
    }
}
