// The parts' tests share process-wide settings (MAUI_APPDATA, WINSPOOL_*, BLE_DEVICES, Application.Current): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
