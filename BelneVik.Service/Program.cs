using BelneVik.Ipc;
using BelneVik.Service.Diag;
using BelneVik.Service.Hosting;
using BelneVik.Service.Ipc;
using BelneVik.Service.Vpn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = IpcConstants.ServiceName);
builder.Logging.ClearProviders();
builder.Logging.AddProvider(new FileLoggerProvider());

builder.Services.AddSingleton<VpnController>();
builder.Services.AddSingleton<RpcDispatcher>();
builder.Services.AddHostedService<PipeServerHost>();
// Session and power events come only from the Service Control Manager; elsewhere the default
// console lifetime stops the host on Ctrl+C or SIGTERM.
if (WindowsServiceHelpers.IsWindowsService())
    builder.Services.AddSingleton<IHostLifetime, VpnServiceLifetime>();

// RunAsync disposes the host when it stops, and with it VpnController, which tears the tunnel down.
await builder.Build().RunAsync();
