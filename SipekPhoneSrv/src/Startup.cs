/*
 * Configures the ASP.NET Core host and registers the SIP account while the host is being built.
 * The constructor reads appsettings.json itself and copies ringtone, cash and URL settings into
 * Program.synContext. It calls _Register only when the SIP, Delivery, Application and Cash
 * sections are all present, then replaces Program.iniParams. ConfigureServices binds the same
 * sections as options and sets up MVC and CORS; Configure opens CORS and maps the api/v1 route.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NLog;

using System;
using SipekPhoneSrv.Models;
using SipekPhoneSrv.Settings;

namespace SipekPhoneSrv
{
    public class Startup
    {
        public IConfiguration Configuration { get; }
        
        public Startup(IConfiguration configuration)
        {
           
            // Builds its own configuration from the executable's directory instead of using the
            // injected one; here the file is optional, whereas Program adds it as required.
            var builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            Configuration = builder.Build();

            var ini = Configuration.GetSection("SIP").Get<SIP>();
            var crm = Configuration.GetSection("Delivery").Get<Delivery>();
            var ap = Configuration.GetSection("Application").Get<Application>();
            var cash = Configuration.GetSection("Cash").Get<Cash>();
            // If any of the four sections is missing, no registration happens and callbackAddress
            // stays unset, so SendCallback posts nothing.
            if ((ini != null) && (crm != null) && (ap != null) && (cash != null))
            {
                // Ports are turned into text for InputParams; _Register parses them back and
                // treats an empty PortCRM as 0.
                var inputParams = new InputParams
                {
                    Command = "Register",
                    HostSIP = ini.Address,
                    PortSIP = Convert.ToString(ini.Port),
                    UserName = ini.Login,
                    Password = ini.Password,
                    HostCRM = crm.Address,
                    PortCRM = Convert.ToString(crm.Port),
                    PathCRM = crm.Path,
                    IsNeedThreeStepAuth = ini.ThreeStepAuth
                };

                // Path.Combine resolves a relative ringtone name against the executable's
                // directory.
                Program.synContext.Ringing = System.IO.Path.Combine(AppContext.BaseDirectory, ap.RingingFilename);
                Program.synContext.CashID = cash.CashID;
                Program.synContext.UseUI = ap.UseUI;
                Program.synContext.AnswerURL = ap.AnswerURL;
                Program.synContext.HangupURL = ap.HangupURL;
                Program.synContext.MissedURL = ap.MissedURL;
                var resultRegister = new SIPAPIResult { reguest = inputParams };
                // Runs synchronously during host construction; a failure lands in
                // resultRegister.response, which is not read here, so startup continues.
                Program.synContext._Register(resultRegister);
            }
            
            // UseUrls has already taken the port by now, so this object only feeds HostSIP and
            // PortSIP in the events SendCallback posts.
            Program.iniParams = Configuration.GetSection("SIPClient").Get<Settings.SIPClient>();
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
           
            services.AddOptions();
            services.Configure<SIP>(Configuration.GetSection("SIP"));
            services.Configure<Settings.SIPClient>(Configuration.GetSection("SIPClient"));
            services.Configure<Cash>(Configuration.GetSection("Cash"));
            services.Configure<Delivery>(Configuration.GetSection("Delivery"));
            services.Configure<Application>(Configuration.GetSection("Application"));

            services.AddMvc(options =>
            {
                // Endpoint routing is off so that the conventional route table given to UseMvc
                // below takes effect.
                options.EnableEndpointRouting = false;
            })
            .SetCompatibilityVersion(CompatibilityVersion.Version_2_1)
            .AddJsonOptions(options => options.JsonSerializerOptions.IncludeFields = true);

            services.AddSingleton<ILogger, Logger>();
            services.AddCors();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env)
        {
            // Allows any origin and any HTTP method, so pages served from elsewhere can call the
            // API from a browser.
            app.UseCors(builder => builder.AllowAnyOrigin().AllowAnyMethod());
            app.UseMvc(routes =>
            {
                // The template has only a controller segment, so a request to api/v1/Name/ goes to
                // NameController.
                routes.MapRoute(
                    name: "default",
                    template: "api/v1/{controller}/");
            });

            
        }
    }
}
