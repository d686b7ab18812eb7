/*
 * Starts the HTTP service. The listening port comes from the first command-line argument or,
 * failing that, from the APIPortCRM key of the XML config next to the executable; a port of 0
 * leaves the host's default URLs. The static logger, client settings and SIP context are shared
 * with Startup, which replaces iniParams and registers through synContext. The SIP connection is
 * unregistered once the host stops running.
 */
using System;
using System.Xml;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using NLog;
using SipekPhoneSrv.Settings;

namespace SipekPhoneSrv
{
    public class Program
    {
        public static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Port is set by LoadParameters or LoadIniFile before the host is built; Startup later
        /// replaces the whole object with the SIPClient section of appsettings.json.
        /// </summary>
        public static Settings.SIPClient iniParams = new Settings.SIPClient();
        /// <summary>
        /// Static initializers run in textual order, so log already exists when it is passed to
        /// SynContext here.
        /// </summary>
        public static SynContext synContext = new SynContext(log);

        public static void Main(string[] args)
        {
            try
            {
               
                if (!LoadParameters(args))
                {
                   LoadIniFile();
                }
                
                // Run blocks until the host shuts down, and only then is the SIP registration
                // dropped.
                CreateWebHostBuilder(args).Build().Run();
                synContext._unRegister(new SIPAPIResult());
            }
            catch (Exception e)
            {
                log.Error($"Start Server: {e.Message}");
            }
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args)
        {
            var webHost = WebHost.CreateDefaultBuilder(args)
            .UseKestrel()
            .ConfigureAppConfiguration((hostingContext, config) =>
            {
                config.SetBasePath(AppContext.BaseDirectory);
                config
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            })
            .UseStartup<Startup>();

            if (iniParams.Port != 0)
            {
                webHost.UseUrls($"http://*:{iniParams.Port}");
            }

            return webHost;
            
           
        }
        
        /* получение парметров из ini-файла*/
        private static void LoadIniFile()
        {
            try
            {              
                XmlDocument doc = new XmlDocument();
                doc.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "SipekPhoneSrv.exe.config"));
                XmlNode node = doc.DocumentElement.SelectSingleNode("appSettings/add[@key='APIPortCRM']");

                // If the key is absent, node is null and the resulting exception is logged below,
                // leaving Port at 0 so the default URLs apply.
                iniParams.Port = Convert.ToInt32(node.Attributes["value"].Value);
                
                log.Debug($"Ini file loaded successfully");
            }
            catch (Exception e)
            {
                log.Error($"Ini file load error: {e.Message}");
            }
        }

        /* получение парметров при запуске сервера*/
        private static bool LoadParameters(string[] args)
        {
           try
            {
                if (args.Length < 1) return false;
                // A non-numeric argument makes Convert throw; the catch returns false, so Main
                // falls back to the XML config.
                iniParams.Port = Convert.ToInt32(args[0]);
                log.Debug($"Parameters loaded successfully");
                return true;
                
            }
            catch (Exception e)
            {
                log.Error($"Parameters load error: {e.Message}");
                return false;
            }
            
        }
         
    }
}
