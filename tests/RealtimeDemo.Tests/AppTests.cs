using System.Collections.Concurrent;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

// The app as Program.cs joins it, with both stand-ins: a fresh schooldb and the SMS gateway, reached through http_proxy.
public sealed class AppFixture : IDisposable
{
    public readonly StandIn Sql = StandIn.SqlServer();
    public readonly StandIn Sms = new StandIn("SmsGateway", "--urls http://127.0.0.1:{0}");
    public readonly WebApplicationFactory<Program> App;

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{Sms.Port}");
        App = new WebApplicationFactory<Program>();
    }

    public void Dispose()
    {
        App.Dispose();
        Sms.Dispose();
        Sql.Dispose();
    }
}

public class AppTests(AppFixture fixture) : IClassFixture<AppFixture>
{
    private const string Photo = "/IMG/JORDAN.jpg";
    private readonly HttpClient http = fixture.App.CreateClient();

    [Fact]
    public async Task StaffPunchIsRecordedTextedAndPushedToTheHub()
    {
        // Connecting before the punch makes sure the client is already listening when the update
        // is pushed.
        await using var hub = await HubClient.Connect(fixture.App);
        // The card EMP001 is followed by a ddMMyyyyHHmmss stamp: 01122026080000 becomes 2026-12-01
        // and 08:00:00 in the rows below.
        Assert.Equal("$RFID=0#", await Punch("EMP001,01122026080000"));

        Assert.Equal([["Meena Iyer", 1L, "2026-12-01", "08:00:00", "2026-12-01 08:00:00", 1L, "ORG1", "ORG1M1", "EMP001"]],
            Rows("SELECT EventName, UserRefId, PunchDate, PunchTime, Createdate, BranchId, OrgId, MachineId, EmpiUniqID FROM Staff_Attandence WHERE PunchDate = @p", "2026-12-01"));
        Assert.Equal([[1L, "EMP"]], Rows("SELECT UserId, MsgEmpStu FROM ConfrimSmsSend WHERE CreateDate = @p", "2026-12-01"));
        // Assert.Single also checks that the SMS for that date went out only once.
        Assert.StartsWith("SMS to 9833333333: DEAR MEENA IYER, YOUR ATTENDANCE FOR (01-DEC-2026) HAS BEEN MARKED AT 08:00 AM", Assert.Single(await Texts("01-DEC-2026")));

        // Next drops messages of other methods while it searches, so these three calls also
        // require the update, the notification and the absent list to arrive in this order.
        AssertUpdate("Meena Iyer", hub.Next("ReceiveAttendanceUpdate"));
        Assert.Equal(["Notify"], hub.Next("SendNotify"));
        Assert.Equal([new List<string> { "Suresh Nair" }, "2026-12-01"], hub.Next("ReceiveAbsentList"));
    }

    [Fact]
    public async Task KnownAndUnknownStudentCardsAreRecordedAndOnlyTheKnownOneTexted()
    {
        // Two card,time pairs arrive in one request: the known STU001 and an id that has no
        // student.
        Assert.Equal("$RFID=0#", await Punch("STU001,02122026080000,NOPE,02122026080100"));

        // The unknown card is still stored, with the name Unknown and reference 0.
        Assert.Equal([["Asha Rao", 1L, "STU001"], ["Unknown", 0L, "NOPE"]],
            Rows("SELECT StuName, StuRefIdFK, EmpiUniqID FROM Student_Attandence WHERE PunchDate = @p ORDER BY PunchTime", "2026-12-02"));
        Assert.StartsWith("SMS to 9811111111: DEAR ASHA RAO,", Assert.Single(await Texts("02-DEC-2026")));
    }

    [Fact]
    public async Task TheSameCardAgainThatDayIsRecordedButNotTextedAgainWhileStaffWithTheSameIdIs()
    {
        // STU002 punches twice on one day with EMP002 in between. Both have user id 2, so
        // ConfrimSmsSend must tell them apart by its EMP/STU column.
        await Punch("STU002,03122026080000");
        await Punch("EMP002,03122026080500");
        await Punch("STU002,03122026120000");

        Assert.Equal(2, Rows("SELECT StuName FROM Student_Attandence WHERE PunchDate = @p AND StuRefIdFK = 2", "2026-12-03").Count);
        Assert.Equal([[2L, "EMP"], [2L, "STU"]], Rows("SELECT UserId, MsgEmpStu FROM ConfrimSmsSend WHERE CreateDate = @p ORDER BY MsgEmpStu", "2026-12-03"));
        // Texts returns as soon as the first line is there, so this wait gives a second, unwanted
        // text for STU002 time to appear.
        await Task.Delay(500);
        // Two texts: one for STU002's first punch and one for EMP002. The noon punch sends none.
        Assert.Equal(2, (await Texts("03-DEC-2026")).Length);
    }

    [Fact]
    public async Task ANamedEncodedListIsReadAndATrailingCommaPassedOver()
    {
        // %24 and %2C encode $ and the comma; the STU001 row below shows that this form is read
        // like the raw one.
        await http.GetStringAsync("/Attendance/studentattendance?qs=%24ORG1%2CM1%2CSTU001%2C05122026080000");
        // The trailing comma leaves an empty field, which is passed over without failing the
        // request.
        Assert.Equal("$RFID=0#", await Punch("STU002,05122026080100,"));

        Assert.Equal([["STU001"], ["STU002"]], Rows("SELECT EmpiUniqID FROM Student_Attandence WHERE PunchDate = @p ORDER BY PunchTime", "2026-12-05"));
    }

    [Fact]
    public async Task TooFewFieldsOrABadTimeStampRecordNothing()
    {
        const string punches = "SELECT COUNT(*) FROM Student_Attandence";
        var before = Rows(punches);
        // With no cards, the app answers with this text and logs two ErrorDetail rows: the raw
        // query, then the error.
        Assert.Equal("No RFID processed.", await Punch(""));
        Assert.Equal([["Step 1 ?$ORG1,M1"], ["StepError: invalid query params"]], Rows("SELECT ErrorMessage FROM ErrorDetail").TakeLast(2));
        // A stamp cut to ten digits still gets the normal reply but stores no row.
        Assert.Equal("$RFID=0#", await Punch("STU001,0412202608"));
        // 31 February is no date, so this request fails outright instead of answering.
        Assert.False((await http.GetAsync("/Attendance/studentattendance?$ORG1,M1,STU001,31022026080000")).IsSuccessStatusCode);
        // Counting all student rows before and after shows that none of these three requests
        // stored a row.
        Assert.Equal(before, Rows(punches));
    }

    [Fact]
    public async Task MarkReachesEveryHubClientAndABlankNameIsUnknown()
    {
        await using var hub = await HubClient.Connect(fixture.App);
        // A name of a single space counts as blank and is shown as Unknown.
        foreach (var (name, shown) in new[] { ("Asha Rao", "Asha Rao"), (" ", "Unknown") })
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = name });
            (await http.PostAsync("/Home/Mark", form)).EnsureSuccessStatusCode();
            AssertUpdate(shown, hub.Next("ReceiveAttendanceUpdate"));
            // SendNotify carries the shown name, so a blank name reads Unknown there too.
            Assert.Equal([shown], hub.Next("SendNotify"));
        }
    }

    [Fact]
    public async Task HubMessagesReachEveryClientWithTheTimeOrTheDate()
    {
        // The listening client is not the one that invokes, which shows the messages reach clients
        // other than the caller.
        await using var sender = await HubClient.Connect(fixture.App);
        await using var hub = await HubClient.Connect(fixture.App);
        await sender.Connection.InvokeAsync("SendAttendanceUpdate", "Asha Rao", Photo);
        await sender.Connection.InvokeAsync("SendNotification", "Assembly at nine");
        await sender.Connection.InvokeAsync("SendAbsentList", new List<string> { "Ravi Kumar" });

        AssertUpdate("Asha Rao", hub.Next("ReceiveAttendanceUpdate"));
        Assert.Equal(["Assembly at nine"], hub.Next("SendNotify"));
        // The hub adds the server's current local date as yyyy-MM-dd to the absent list.
        Assert.Equal([new List<string> { "Ravi Kumar" }, DateTime.Now.ToString("yyyy-MM-dd")], hub.Next("ReceiveAbsentList"));
    }

    [Theory]
    [InlineData("/", "mark", "arrivals", "notify")]
    [InlineData("/Home/BigScreen", "latestPhoto", "latestName", "latestTime")]
    [InlineData("/MitevioAttende", "arrivals")]
    [InlineData("/Home/LiveAttndece", "arrivals", "notify")]
    [InlineData("/Home/APList", "absent", "absentDate", "arrivals")]
    public async Task PagesHaveTheirPartsAndScripts(string page, params string[] parts)
    {
        // Each page must hold an element with each given id and load both scripts, and each script
        // must itself be served.
        var html = await http.GetStringAsync(page);
        foreach (var part in parts)
            Assert.Contains($"id=\"{part}\"", html);
        foreach (var script in new[] { "/lib/signalr.min.js", "/js/attendance.js" })
        {
            Assert.Contains($"<script src=\"{script}\">", html);
            await http.GetStringAsync(script);
        }
    }

    private static void AssertUpdate(string name, object[] update)
    {
        // The first two arguments are the name and the photo path; the third is a 12-hour time
        // such as 08:00:00 AM.
        Assert.Equal([name, Photo], update[..2]);
        Assert.Matches(@"^\d\d:\d\d:\d\d [AP]M$", (string)update[2]);
    }

    private Task<string> Punch(string cards) =>
        http.GetStringAsync("/Attendance/studentattendance?$ORG1,M1" + (cards == "" ? "" : "," + cards));

    // The SMS lines that the gateway printed for one date, once the first has come.
    private async Task<string[]> Texts(string date)
    {
        // Polls every 100 ms, for up to 50 retries or about five seconds, and returns at the first
        // match or empty-handed.
        for (var tries = 0; ; tries++)
        {
            string[] texts;
            lock (fixture.Sms.Lines)
                texts = fixture.Sms.Lines.Where(line => line != null && line.StartsWith("SMS to") && line.Contains($"({date})")).ToArray();
            if (texts.Length > 0 || tries == 50)
                return texts;
            await Task.Delay(100);
        }
    }

    private static List<object[]> Rows(string sql, object p = null)
    {
        using var con = new SqlConnection(ACC_ConnectionClass.connectionStringSQL());
        con.Open();
        var command = new SqlCommand(sql, con);
        if (p != null)
            command.Parameters.AddWithValue("@p", p);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            rows.Add(new object[reader.FieldCount]);
            reader.GetValues(rows[^1]);
        }
        return rows;
    }
}

// A browser's view of /attendanceHub: every message that reaches it, in order.
public sealed class HubClient : IAsyncDisposable
{
    public readonly HubConnection Connection;
    /// <summary>
    /// Messages of all three listened methods share this one queue in arrival order, and Next takes
    /// from it.
    /// </summary>
    private readonly BlockingCollection<(string Method, object[] Args)> received = [];

    private HubClient(HubConnection connection)
    {
        Connection = connection;
        // The handlers are registered here, before Connect starts the connection, so messages sent
        // right after the start are not missed.
        Listen("ReceiveAttendanceUpdate", typeof(string), typeof(string), typeof(string));
        Listen("SendNotify", typeof(string));
        Listen("ReceiveAbsentList", typeof(List<string>), typeof(string));
    }

    public static async Task<HubClient> Connect(WebApplicationFactory<Program> app)
    {
        var client = new HubClient(new HubConnectionBuilder().WithUrl(new Uri(app.Server.BaseAddress, "attendanceHub"), options =>
        {
            // The in-memory test server has no real socket, so the connection uses long polling
            // through the server's own handler.
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
        }).Build());
        await client.Connection.StartAsync();
        return client;
    }

    // The next message of this method, passing over others.
    public object[] Next(string method)
    {
        // Waits up to 10 seconds for each message; messages of other methods taken on the way are
        // dropped, not put back.
        while (received.TryTake(out var message, TimeSpan.FromSeconds(10)))
            if (message.Method == method)
                return message.Args;
        throw new TimeoutException(method);
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();

    private void Listen(string method, params Type[] types) =>
        Connection.On(method, types, args => { received.Add((method, args)); return Task.CompletedTask; });
}
