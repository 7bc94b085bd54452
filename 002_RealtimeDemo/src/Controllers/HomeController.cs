/*
 * Serves the app's MVC pages and lets a form post a manual attendance mark, which is relayed to
 * every AttendanceHub client through the injected hub context. The other actions only return their
 * views.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using RealtimeDemo.Hubs;

namespace RealtimeDemo.Controllers;

public class HomeController : Controller
{
    private readonly IHubContext<AttendanceHub> _hub;

    public HomeController(IHubContext<AttendanceHub> hub)
    {
        _hub = hub;
    }

    public IActionResult Index()
    {
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> Mark(string name)
    {
        // Send to all connected clients (admin + students)
        if (string.IsNullOrWhiteSpace(name))
            name = "Unknown";

        // This uses the same event names as the device endpoint but stamps the server's current
        // time, and SendNotify carries the name rather than a fixed text.
        await _hub.Clients.All.SendAsync("ReceiveAttendanceUpdate", name, "/IMG/JORDAN.jpg", DateTime.Now.ToString("hh:mm:ss tt"));
        await _hub.Clients.All.SendAsync("SendNotify",  name);
        return Ok(new { success = true });
    }

    [HttpGet]
    public IActionResult BigScreen()
    {
        return View();
    }

    [HttpGet("MitevioAttende")]
    
    public IActionResult Attende()
    {
        return View();
    }

    [HttpGet]
    public ActionResult LiveAttndece()
    {
        return View();
    }

    [HttpGet]
    public ActionResult APList()
    {
        return View();
    }
}
