/*
 * Hub methods that clients can invoke to relay messages to every connected client, using the same
 * event names the controllers send through the hub context. Times and dates come from the server
 * clock at the moment of the call.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RealtimeDemo.Hubs;

public class AttendanceHub : Hub
{
    public async Task SendAttendanceUpdate(string studentName, string imgpath)
    {
        string timeNow = DateTime.Now.ToString("hh:mm:ss tt");
        await Clients.All.SendAsync("ReceiveAttendanceUpdate", studentName, imgpath, timeNow);
    }
    public async Task SendNotification( string notificationName)
    {
       
        await Clients.All.SendAsync("SendNotify", notificationName);
    }
    public async Task SendAbsentList(List<string> absentStudents)
    {
        string date = DateTime.Now.ToString("yyyy-MM-dd");
        await Clients.All.SendAsync("ReceiveAbsentList", absentStudents, date);
    }
}
