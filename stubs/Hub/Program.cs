/*
 * Stand-in for the back end's SignalR hub, for trying the library and its example here. It maps
 * one hub at /hub that broadcasts each message to every client. Started with --Token=..., it
 * answers 401 to any request that lacks the header "Authorization: Bearer <token>".
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Sellerix.SignalR.Stubs.Hub
{
    public class MessageHub : Microsoft.AspNetCore.SignalR.Hub
    {
        public Task SendMessage(string message)
        {
            return Clients.All.SendAsync("ReceiveMessage", message);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            WebApplication app = builder.Build();
            string token = app.Configuration["Token"];
            if (!string.IsNullOrEmpty(token))
            {
                app.Use((context, next) =>
                {
                    if (context.Request.Headers.Authorization != "Bearer " + token)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    }
                    return next(context);
                });
            }
            app.MapHub<MessageHub>("/hub", options => { options.AllowStatefulReconnects = true; });
            app.Run();
        }
    }
}
