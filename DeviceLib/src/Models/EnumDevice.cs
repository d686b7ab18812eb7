/*
 * Kinds of printer connection, written to and read from JSON as their names rather than their
 * numbers.
 */
using System.Text.Json.Serialization;

namespace com.maui.devices.models
{
    [JsonConverter(typeof(JsonStringEnumConverter<DeviceCategory>))]
    public enum DeviceCategory
    {
        Network = 1,
        Bluetooth = 2,
        Usb = 3,
        Serial = 4
    }
}
