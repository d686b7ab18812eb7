// 示例：按命令行(类别 主机 端口)创建打印机，连接并打印一行文字。
// dotnet run --project DeviceLib/example -- Network 127.0.0.1 9100
using System.Text;
using com.maui.devices;
using com.maui.devices.models;

// Needs at least a category and a host; the category parses case-insensitively, so "network" also
// works. Bad input exits with 2.
if (args.Length < 2 || !Enum.TryParse<DeviceCategory>(args[0], true, out var category))
{
    Console.Error.WriteLine("usage: Example Network|Bluetooth|Usb|Serial HOST [PORT]");
    return 2;
}

// Without a third argument Port is empty, not null.
var config = new Printer { Name = "example", Category = (int)category, Host = args[1], Port = args.Length > 2 ? args[2] : string.Empty };
using var printer = await PrinterFactory.CreateAndConnectAsync(config);
if (printer == null)
{
    Console.WriteLine($"connect failed: {category} {config.Host} {config.Port}");
    return 1;
}

Console.WriteLine($"connected: {printer.PrinterType.Name}");
var ok = await printer.PrintAsync(Encoding.UTF8.GetBytes($"Hello from com.maui.devices ({category})\n"));
Console.WriteLine(ok ? "printed" : "print failed");
// Exit code 0 means printed; 1 means a connect or print failure.
return ok ? 0 : 1;
