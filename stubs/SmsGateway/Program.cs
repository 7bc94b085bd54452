// Stand-in for the SMS gateway that AttendanceController.SendSms calls: it prints each SMS instead of sending it.
// dotnet run --project stubs/SmsGateway --urls http://127.0.0.1:PORT
var app = WebApplication.CreateBuilder(args).Build();
var lastId = 0;
app.MapGet("/rest/services/sendSMS/sendGroupSms", (string AUTH_KEY, string message, string mobileNos) =>
{
    if (string.IsNullOrEmpty(AUTH_KEY) || string.IsNullOrEmpty(mobileNos) || string.IsNullOrEmpty(message))
        return Results.Json(new { responseCode = "3002", response = "AUTH_KEY, mobileNos and message are needed" });
    Console.WriteLine($"SMS to {mobileNos}: {message}");
    return Results.Json(new { responseCode = "3001", response = Interlocked.Increment(ref lastId).ToString() });
});
app.Run();
