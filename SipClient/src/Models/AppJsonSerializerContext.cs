using System.Collections.Generic;
using System.Text.Json.Serialization;
using SipClient.Printing;

namespace SipClient.Models
{
    [JsonSerializable(typeof(com.maui.devices.models.Printer))]
    [JsonSerializable(typeof(PrintPayload))]
    [JsonSerializable(typeof(PrintJob))]
    [JsonSerializable(typeof(List<PrintJob>))]
    [JsonSerializable(typeof(PrintStatusNotification))]
    [JsonSerializable(typeof(JobIdPayload))]
    [JsonSerializable(typeof(object))]
    public partial class AppJsonSerializerContext : JsonSerializerContext
    {
        // Wenn du Source-Generation nutzt, musst du diese Typen HIER registrieren.
    }
}
