using com.maui.devices.models;
using Xunit;

namespace Tests.DeviceLib;

public class ModelTests
{
    [Fact]
    public void Row_width_follows_paper_width()
    {
        int Row(int mm) => new Printer { PaperWidth = mm }.getRowWithByPaperWidth();
        Assert.Equal([48, 40, 40, 32, 32, 48], new[] { 80, 76, 72, 60, 58, 100 }.Select(Row));
    }

    [Fact]
    public void Usb_vid_and_pid_parse_hex_or_decimal_else_zero()
    {
        Assert.Equal(0x04b8, new Printer { Host = " 0x04B8 " }.GetUsbVendorId());
        Assert.Equal(514, new Printer { Port = "514" }.GetUsbProductId());
        Assert.Equal(0, new Printer { Host = "0xZZ" }.GetUsbVendorId());
        Assert.Equal(0, new Printer { Port = "USB001" }.GetUsbProductId());
        Assert.Equal(0, new Printer().GetUsbVendorId());
    }
}
