/*
 * Handles a print request sent by the web page through the JavaScript bridge. It reads the
 * payload, checks it, builds a printer, sends the decoded bytes and replies to the page. Every
 * failed check sends an error reply and stops. Replies are keyed by the request id, or by the
 * method name when the id is null.
 */
using com.maui.devices;
using SipClient.Models;
using SipClient.WebViewBridge;
using System.Threading.Tasks;
using static SipClient.WebViewBridge.WebViewJsBridge;

namespace SipClient
{
    public class Handler
    {
        private WebViewJsBridge _bridge;
        private readonly Microsoft.Maui.Controls.WebView webView;
        public Handler(WebViewJsBridge bridge, Microsoft.Maui.Controls.WebView view)
        {
            webView = view;
            _bridge = bridge;
        }

        /// <summary>
        /// 网页驱动打印机打印
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task PrintPayloadHandler(BridgeRequest request)
        {
            // A null result means the payload could not be read as a PrintPayload with the app's
            // shared JSON options.
            var req = request.GetPayload<PrintPayload>(AppJsonSerializerOptions.DefaultOptions);
            if (req == null)
            {
                await _bridge.ReplyErrorByIdAsync(webView, request.Id ?? request.Method, "Invalid print payload");
                return;
            }

            var printerData = req?.printer;
            if (printerData == null)
            {
                await _bridge.ReplyErrorByIdAsync(webView, request.Id ?? request.Method, "Printer info is missing");
                return;
            }

            var printData = req?.data;
            if (string.IsNullOrWhiteSpace(printData))
            {
                await _bridge.ReplyErrorByIdAsync(webView, request.Id ?? request.Method, "Print data is empty");
                return;
            }

            // A null printer is reported using the printer name taken from the payload.
            var printer = PrinterFactory.Create(printerData);
            if (printer == null)
            {
                await _bridge.ReplyErrorByIdAsync(webView, request.Id ?? request.Method, $"dont found printer {printerData.Name}");
                return;
            }

            // The data must be Base64. A malformed string throws FormatException here, which this
            // method does not catch, so no reply is sent.
            byte[] dataBytes = Convert.FromBase64String(printData);
            await printer.PrintAsync(dataBytes);

            // The success reply is sent only after PrintAsync has completed.
            await _bridge.ReplyOkByIdAsync(webView, request.Id ?? request.Method, "Print job sent successfully");
        }
    }
}
