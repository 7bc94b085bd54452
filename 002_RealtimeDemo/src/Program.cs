/*
 * Starts the demo web app: MVC controllers with views, static files, an HTTP client factory, and
 * the SignalR AttendanceHub at /attendanceHub. The default route sends / to Home's Index.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RealtimeDemo.Hubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddSignalR();
builder.Services.AddHttpClient();

var app = builder.Build();
app.UseStaticFiles();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapHub<AttendanceHub>("/attendanceHub");
app.Run();
