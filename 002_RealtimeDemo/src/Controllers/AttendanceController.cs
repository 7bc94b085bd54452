/*
 * Receives punches from attendance devices as a GET query string, stores them as student or staff
 * attendance rows in SQL Server and reports them. StudentAttendance flattens the query into
 * organisation, machine, then card/timestamp pairs. For each valid pair it looks up the device to
 * learn its branch and which paths apply, then writes a row. Matched punches go through SendSms,
 * and staff punches are also pushed to every AttendanceHub client together with the day's absent
 * list from GetAbsentEmployeesAsync. Each helper opens its own connection, and progress and
 * exceptions go to the error table through InsertErrorLogAsync.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RealtimeDemo.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace RealtimeDemo.Controllers;

/// <summary>
/// The [controller] token makes the action reachable at /Attendance/studentattendance; the action
/// reads HttpContext.Request directly instead of binding parameters.
/// </summary>
[ApiController]
[Route("/[controller]")]
public class AttendanceController : ControllerBase
{
    private readonly string _connectionString;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHubContext<AttendanceHub> _hub;
    public AttendanceController(IConfiguration configuration, IHttpClientFactory httpClientFactory, IHubContext<AttendanceHub> hub)
    {
        _connectionString = ACC_ConnectionClass.connectionStringSQL();
        _httpClientFactory = httpClientFactory;
        _hub = hub;
    }

    [HttpGet("studentattendance")]
    public async Task<IActionResult> StudentAttendance()
    {
        string rfId = null;
        string lblmsg = string.Empty;

        try
        {
            // Log raw query string
            await InsertErrorLogAsync("Step 1 " + HttpContext.Request.QueryString.Value);

            // When there is no query string, these twenty null slots survive. The loop below then
            // reads null pairs, fails the tot check each time and writes nothing.
            string[] querystring = new string[20];
            if (HttpContext.Request.Query.Count > 0)
            {
                // First query param might itself hold a comma-list like "qs"
                var query = HttpContext.Request.Query.First();
                // Only the first parameter's value is used here, and this array is replaced again
                // below whenever the raw query string is non-empty.
                string qsVal = query.Value.ToString();
                // split the *value* of that param, not the key
                querystring = qsVal.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // Flatten all query params/values
            var valuesList = new List<string>();
            foreach (var kvp in HttpContext.Request.Query)
            {
                string key = kvp.Key;
                string val = kvp.Value.ToString();
                if (val.Contains(","))
                {
                    string[] splitVal = val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    valuesList.AddRange(splitVal); // add each comma-separated value
                }
                else
                {
                    valuesList.Add(val);
                }
            }
            string[] values = valuesList.ToArray();

            // Rebuild querystring from the raw query string
            var rawQuery = HttpContext.Request.QueryString.Value; // e.g. "?qs=A,B,C,D"
            // Strip leading "?" if present
            if (!string.IsNullOrEmpty(rawQuery))
            {
                rawQuery = rawQuery.TrimStart('?');   // => "qs=A,B,C,D"

                string[] parts = rawQuery.Split('&');

                // Explode each parameter's value (all of it when it has no name), decoded, into a flat list
                List<string> expanded = new List<string>();
                // For 'qs=A,B', IndexOf gives 2 and 'A,B' is kept; a part without '=' gives -1, so
                // Substring(0) keeps the whole part. Unescaping runs before the comma split, so an
                // encoded %2C also separates values.
                foreach (var p in parts.Select(part => Uri.UnescapeDataString(part.Substring(part.IndexOf('=') + 1))))
                {
                    if (p.Contains(","))
                    {
                        // Without RemoveEmptyEntries, 'A,,B' keeps an empty entry, which takes a
                        // slot in the pair layout and fails the card length check when read as a
                        // card.
                        var subParts = p.Split(',');
                        expanded.AddRange(subParts);
                    }
                    else
                    {
                        expanded.Add(p);
                    }
                }

                // The layout is now org, machine, card, timestamp, card, timestamp, and so on,
                // across all parameters: '?a=ORG&b=M1,C1,T1' flattens to ORG, M1, C1, T1.
                querystring = expanded.ToArray();
            }


            // Validate and process
            if (querystring.Length > 2)
            {
                // Pairs start at index 2, and the two index++ statements advance by two per pass.
                // With six entries the pairs 2-3 and 4-5 are read, then 7 < 6 fails; a trailing
                // odd entry is never read, and exactly three entries run no pass at all.
                int index = 2;
                while (index + 1 < querystring.Length)
                {
                    string orgId = querystring[0];
                    // Organisation and machine are re-read on every pass, so all pairs in one
                    // request belong to one device.
                    string newOrgId = RemoveSpecialChars(orgId);

                    string machineId = querystring[1];
                    // The device key is the sanitized organisation followed by the raw machine
                    // value: '$AB#' and '7' give 'AB7', matched against Device_Master.IpName.
                    string newmachineId = newOrgId + machineId;

                    // rfId keeps the last card read even when its pair is rejected, and that value
                    // decides the final response.
                    rfId = querystring[index];
                    var tot = querystring[index + 1];


                    // Sanitize Date
                    string rfidTot = RemoveSpecialChars(tot);
                    index++;
                    // A pair is accepted only if the timestamp and machine are non-empty, the card
                    // has 1 to 16 characters and the timestamp has exactly 14 characters once $, #
                    // and * are removed. Any other pair is skipped without a log entry.
                    if (!string.IsNullOrEmpty(tot) && !string.IsNullOrEmpty(machineId) && rfId.Length <= 16 && rfId.Length > 0
                                    && rfidTot.Length == 14)
                    {

                        // Convert to DateTime: "ddMMyyyyHHmmss"
                        string expectedDateFormat = "ddMMyyyyHHmmss";
                        // Fourteen characters that are not a valid ddMMyyyyHHmmss value make
                        // ParseExact throw, ending the request in the catch block; rows already
                        // inserted for earlier pairs remain.
                        DateTime parsedDate = DateTime.ParseExact(rfidTot, expectedDateFormat, CultureInfo.InvariantCulture);
                        string formatted = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
                        string punchdate = parsedDate.ToString("yyyy-MM-dd");
                        // Parsing the time text yields a DateTime on the current date, and only
                        // its HH:mm:ss part is used afterwards.
                        var punchtime = DateTime.Parse(parsedDate.ToString("HH:mm:ss"));
                        tot = formatted;

                        // Database interactions
                        using (SqlConnection con = new SqlConnection(_connectionString))
                        {

                            // A new connection is opened for each accepted pair, and its reads and
                            // inserts run one after another, with each reader closed before the
                            // next command.
                            await con.OpenAsync();
                            string sqlbr = "SELECT Branchid, AttendanceType FROM dbo.Device_Master WHERE (IpName = @ipName) AND (Isactive = 1)";
                            SqlCommand bcmdbranch = new SqlCommand(sqlbr, con);
                            bcmdbranch.Parameters.AddWithValue("@ipName", newmachineId);
                            var rdrbr = await bcmdbranch.ExecuteReaderAsync();
                            // An unknown or inactive device skips the pair silently.
                            if (rdrbr.HasRows && await rdrbr.ReadAsync())
                            {
                                int branchid = Convert.ToInt32(rdrbr["Branchid"]);
                                // AttendanceType holds two '#'-separated flags: 'S' first runs the
                                // student path and 'E' second runs the staff path, so 'S#E' runs
                                // both for the same card. A value without '#' has no second slot,
                                // and indexing it throws into the catch block.
                                var attetyp = rdrbr["AttendanceType"].ToString().Split('#');
                                rdrbr.Close();
                                string uname;
                                int empid;
                                string mob = "0000000000";
                                if (attetyp[0] == "S")
                                {
                                    var sql = "SELECT studentid, studentname, FatherMobileNo " +
                                              "FROM dbo.StudentMaster " +
                                              "WHERE (clientid = @rfId) AND (status = 1) AND (BranchID = @branchid)";
                                    SqlCommand cmd = new SqlCommand(sql, con);
                                    cmd.Parameters.AddWithValue("@rfId", rfId);
                                    cmd.Parameters.AddWithValue("@branchid", branchid);
                                    var result = await cmd.ExecuteReaderAsync();
                                    if (result.HasRows && await result.ReadAsync())
                                    {
                                        uname = result["studentname"].ToString();
                                        empid = Convert.ToInt32(result["studentid"]);
                                        mob = result["FatherMobileNo"].ToString();
                                        result.Close();
                                        string query = @"INSERT INTO dbo.Student_Attandence
                                                    (StuName, StuRefIdFK, PunchDate, PunchTime, Createdate, BranchId, OrgId, MachineId, EmpiUniqID)
                                                    VALUES (@uname, @empid, @punchdate, @punchtime, @tot, @branchid, @orgId, @machineId, @rfId)";

                                        using (var command = new SqlCommand(query, con))
                                        {
                                            command.Parameters.AddWithValue("@uname", uname);
                                            command.Parameters.AddWithValue("@empid", empid);
                                            command.Parameters.AddWithValue("@punchdate", punchdate);
                                            command.Parameters.AddWithValue("@punchtime", punchtime.ToString("HH:mm:ss"));
                                            command.Parameters.AddWithValue("@tot", tot);
                                            command.Parameters.AddWithValue("@branchid", branchid);
                                            command.Parameters.AddWithValue("@orgId", newOrgId);
                                            command.Parameters.AddWithValue("@machineId", newmachineId);
                                            command.Parameters.AddWithValue("@rfId", rfId);

                                            int insert = await command.ExecuteNonQueryAsync();
                                            if (insert > 0)
                                            {
                                                // An SMS is sent only after a successful insert. Its
                                                // status text becomes lblmsg, but it is returned
                                                // only if rfId is empty at the end.
                                                lblmsg = await SendSms(branchid, punchdate, empid, punchtime.ToString("HH:mm:ss"), uname, mob, "Stu");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An unregistered card on a student device is still
                                        // recorded, under the name Unknown with reference 0, and
                                        // no SMS is sent.
                                        result.Close();
                                        uname = "Unknown";
                                        empid = 0;
                                        string query = @"INSERT INTO dbo.Student_Attandence
                                                    (StuName, StuRefIdFK, PunchDate, PunchTime, Createdate, BranchId, OrgId, MachineId, EmpiUniqID)
                                                    VALUES (@uname, @empid, @punchdate, @punchtime, @tot, @branchid, @orgId, @machineId, @rfId)";
                                        using (var command = new SqlCommand(query, con))
                                        {
                                            command.Parameters.AddWithValue("@uname", uname);
                                            command.Parameters.AddWithValue("@empid", empid);
                                            command.Parameters.AddWithValue("@punchdate", punchdate);
                                            command.Parameters.AddWithValue("@punchtime", punchtime.ToString("HH:mm:ss"));
                                            command.Parameters.AddWithValue("@tot", tot);
                                            command.Parameters.AddWithValue("@branchid", branchid);
                                            command.Parameters.AddWithValue("@orgId", newOrgId);
                                            command.Parameters.AddWithValue("@machineId", newmachineId);
                                            command.Parameters.AddWithValue("@rfId", rfId);

                                            await command.ExecuteNonQueryAsync();
                                        }
                                    }

                                }

                                if (attetyp[1] == "E")
                                {
                                    // A staff card matches through its allotment chain to an
                                    // active employee whose EmpDeviceID equals the card, limited
                                    // to the device's branch.
                                    var sql = "select id,empname,mobno from Card_Masters cm " +
                                              "inner join Staff_Allotment_Card sac on sac.CardId_FK=cm.CardId " +
                                              "inner join EmpMaster em on em.id=sac.EmpId_FK " +
                                              "where Branchidfk=@branchid and em.EmpDeviceID=@rfId and cm.Branchidfk=@branchid and em.status=1";
                                    SqlCommand cmd = new SqlCommand(sql, con);
                                    cmd.Parameters.AddWithValue("@branchid", branchid);
                                    cmd.Parameters.AddWithValue("@rfId", rfId);
                                    var result = await cmd.ExecuteReaderAsync();
                                    if (result.HasRows && await result.ReadAsync())
                                    {
                                        uname = result["empname"].ToString();
                                        empid = Convert.ToInt32(result["id"]);
                                        mob = result["mobno"].ToString();
                                        result.Close();
                                        string query = @"INSERT INTO dbo.Staff_Attandence
                                                    (EventName, UserRefId, PunchDate, PunchTime, Createdate, BranchId, OrgId, MachineId, EmpiUniqID)
                                                    VALUES (@uname, @empid, @punchdate, @punchtime, @tot, @branchid, @orgId, @machineId, @rfId)";

                                        using (var command = new SqlCommand(query, con))
                                        {
                                            command.Parameters.AddWithValue("@uname", uname);
                                            command.Parameters.AddWithValue("@empid", empid);
                                            command.Parameters.AddWithValue("@punchdate", punchdate);
                                            command.Parameters.AddWithValue("@punchtime", punchtime.ToString("HH:mm:ss"));
                                            command.Parameters.AddWithValue("@tot", tot);
                                            command.Parameters.AddWithValue("@branchid", branchid);
                                            command.Parameters.AddWithValue("@orgId", newOrgId);
                                            command.Parameters.AddWithValue("@machineId", newmachineId);
                                            command.Parameters.AddWithValue("@rfId", rfId);

                                            int insert = await command.ExecuteNonQueryAsync();
                                            if (insert > 0)
                                            {
                                                lblmsg = await SendSms(branchid, punchdate, empid, punchtime.ToString("HH:mm:ss"), uname, mob, "Emp");
                                                // Hub messages go out only for inserted staff
                                                // punches, in this order: the punch with a fixed
                                                // image path and 12-hour time, a notify signal, then
                                                // the absent list for the punch date.
                                                await _hub.Clients.All.SendAsync("ReceiveAttendanceUpdate", uname, "/IMG/JORDAN.jpg", punchtime.ToString("hh:mm:ss tt"));

                                                // we don't need to insert absent record in the database.
                                                // we can get the absent list from the database and sent it through hub.
                                                DateTime date = DateTime.Parse(punchdate);
                                                // The absent list is computed after the insert, so
                                                // the employee who just punched is already excluded.
                                                List<string> absentList = await GetAbsentEmployeesAsync(branchid, date);
                                                await _hub.Clients.All.SendAsync("SendNotify", "Notify");
                                                await _hub.Clients.All.SendAsync("ReceiveAbsentList", absentList, punchdate);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Unknown staff cards are not recorded at all, unlike the
                                        // student path.
                                        result.Close();
                                    }
                                }
                            }
                        }
                    }
                    index++;
                }
            }
            else
            {
                // Fewer than three entries cannot hold organisation, machine and a pair; the
                // response is still 200 with the no-RFID message.
                await InsertErrorLogAsync("StepError: invalid query params");
            }
        }
        catch (Exception ex)
        {
            await InsertErrorLogAsync(ex.ToString());
            // no "$RFID=0#" when the punches were not all saved
            return StatusCode(StatusCodes.Status500InternalServerError);
        }
        // A non-empty last card always yields the device acknowledgement '$RFID=0#', whether or
        // not that pair was saved. Otherwise the last SMS status is returned, or a fixed text when
        // none was set.
        if (!string.IsNullOrEmpty(rfId))
        {
            return Ok("$RFID=0#");
        }
        else
        {
            return Ok(lblmsg == "" ? "No RFID processed." : lblmsg);
        }

    }

    /// <summary>
    /// Returns the active employees of the branch who have no Staff_Attandence row on that calendar
    /// day, sorted by name. Date and branch sit in the LEFT JOIN's ON clause, so unmatched
    /// employees keep a row with NULL UserRefId for the WHERE to select. In the WHERE clause they
    /// would drop those rows.
    /// </summary>
    private async Task<List<string>> GetAbsentEmployeesAsync(int branchId, DateTime date)
    {
        List<string> absentEmployees = new List<string>();

        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            using (SqlCommand cmd = new SqlCommand(@"
        SELECT e.empname 
        FROM EmpMaster e
        LEFT JOIN Staff_Attandence sa
            ON e.id = sa.UserRefId
            AND CAST(sa.PunchDate AS DATE) = @date
            AND sa.BranchId = @branchId
        WHERE e.Status = 1
          AND e.BranchID = @branchId
          AND sa.UserRefId IS NULL
        ORDER BY e.empname;", conn))
            {
                // date.Date strips the time, so the comparison with CAST(PunchDate AS DATE) is on
                // whole days.
                cmd.Parameters.AddWithValue("@date", date.Date);
                cmd.Parameters.AddWithValue("@branchId", branchId);

                await conn.OpenAsync();
                using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        absentEmployees.Add(reader.GetString(0));
                    }
                }
            }
        }

        return absentEmployees;
    }

    /// <summary>
    /// Deletes every $, # and * character; null or empty input comes back unchanged. For example,
    /// '*12#' becomes '12'.
    /// </summary>
    private string RemoveSpecialChars(string str)
    {
        string[] chars = new string[] { "$", "#", "*" };
        if (!string.IsNullOrEmpty(str))
        {
            foreach (string x in chars)
            {
                str = str.Replace(x, "");
            }
        }
        return str;
    }
    /// <summary>
    /// Each call writes one row on its own connection. There is no catch here, so a failure
    /// propagates to the caller.
    /// </summary>
    private async Task InsertErrorLogAsync(string message)
    {
        using (SqlConnection con = new SqlConnection(_connectionString))
        {
            await con.OpenAsync();
            string query = "INSERT INTO dbo.ErrorDetail(ErrorMessage) VALUES (@msg)";
            var cmd = new SqlCommand(query, con);
            cmd.Parameters.AddWithValue("@msg", message);
            await cmd.ExecuteNonQueryAsync();
        }
    }
    /// <summary>
    /// At most one confirmed SMS is sent per person, branch, punch day and kind. The check and the
    /// confirmation insert both use the punch date, so an older punch is matched against its own
    /// day. The result is 'SMS already sent.', 'SMS sent.', 'SMS sent. and SMS Confirmed.' or empty
    /// when the gateway fails or answers otherwise.
    /// </summary>
    private async Task<string> SendSms(int branchid, string punchdate, int empid, string punchtime, string uname, string mobno, string msgEmpStu)
    {
        string lblmsg = string.Empty;
        using (SqlConnection con = new SqlConnection(_connectionString))
        {
            await con.OpenAsync();
            // Only Status 'A' rows count as sent. The kind is upper-cased on both check and
            // insert, so 'Stu' and 'STU' match.
            var checkSql = "select * from ConfrimSmsSend where Status='A' and branch_Id=@branchid AND convert(date,CreateDate)=@punchdate and UserId=@empid and MsgEmpStu=@msgempstu";
            SqlCommand rcmd = new SqlCommand(checkSql, con);
            rcmd.Parameters.AddWithValue("@branchid", branchid);
            rcmd.Parameters.AddWithValue("@punchdate", punchdate);
            rcmd.Parameters.AddWithValue("@empid", empid);
            rcmd.Parameters.AddWithValue("@msgempstu", msgEmpStu.ToUpper());

            var confirmRdr = await rcmd.ExecuteReaderAsync();
            if (!confirmRdr.HasRows)
            {
                confirmRdr.Close();
                var branchSql = "SELECT TOP 1 BranchName, MobileNo, SMSID FROM BranchMst WHERE BranchID=@branchid AND Status='A'";
                SqlCommand cmd = new SqlCommand(branchSql, con);
                cmd.Parameters.AddWithValue("@branchid", branchid);
                var branchRdr = await cmd.ExecuteReaderAsync();
                string mobdb = "0";
                string smssid = "";
                string brnchname = "";
                if (branchRdr.HasRows && await branchRdr.ReadAsync()) {
                    mobdb = branchRdr["MobileNo"].ToString();
                    smssid = branchRdr["SMSID"].ToString();
                    brnchname = branchRdr["BranchName"].ToString(); 
                }
                branchRdr.Close();
                // The @mob and @mess placeholders are filled later by plain string Replace, and
                // the branch's SMSID goes in as the auth key.
                var smsUrl = "http://msg.icloudsms.com/rest/services/sendSMS/sendGroupSms?AUTH_KEY=" + smssid + "&message=@mess&senderId=SYVARIX&routeId=1&mobileNos=@mob&smsContentType=english";
                DateTime punchAt = Convert.ToDateTime(punchdate);
                // The punch date and 24-hour time are combined and reformatted to 12-hour time, so
                // '14:05:00' becomes '02:05 PM'.
                string punchAtText = punchAt.ToShortDateString() + " " + punchtime;
                punchAt = Convert.ToDateTime(punchAtText);
                punchAtText = punchAt.ToString("hh:mm tt");
                string sendcontent = $"Dear {uname}, Your attendance for ({Convert.ToDateTime(punchdate).ToString("dd-MMM-yyyy")}) has been marked at {punchAtText}. Regards {brnchname}";
                if (!string.IsNullOrEmpty(sendcontent))
                {
                    // The message is upper-cased before escaping, and the same upper-cased text is
                    // stored in ConfrimSmsSend.
                    string url = smsUrl.Replace("@mob", mobno).Replace("@mess", Uri.EscapeDataString(sendcontent.ToUpper()));
                    string result = await ApiCall(url);
                    if (result != "0")
                    {
                        var responseSplit = result.Split(',');
                        // Only the first comma-separated field of the response is examined. A body
                        // starting {"code":"3001", splits into {"code" and "3001", and the second
                        // part, with its quotes trimmed, must equal 3001.
                        var responseStatus = responseSplit[0].Split(':');
                        if (responseStatus.Length > 1 && responseStatus[1].Trim('"') == "3001")
                        {
                            lblmsg = "SMS sent.";
                            var insertSql = @"INSERT INTO ConfrimSmsSend(SmsContent,Status,UserId, branch_Id,messageType,MsgEmpStu,CreateDate)
                                    VALUES (@content,'A',@empid,@branchid,'Attendance',@msgempstu,@punchdate)";

                            SqlCommand smscommand = new SqlCommand(insertSql, con);
                            smscommand.Parameters.AddWithValue("@content", sendcontent.ToUpper());
                            smscommand.Parameters.AddWithValue("@empid", empid);
                            smscommand.Parameters.AddWithValue("@branchid", branchid);
                            smscommand.Parameters.AddWithValue("@punchdate", punchdate);
                            smscommand.Parameters.AddWithValue("@msgempstu", msgEmpStu.ToUpper());
                            int inserted = await smscommand.ExecuteNonQueryAsync();
                            if (inserted > 0)
                                lblmsg += " and SMS Confirmed.";
                        }
                    }
                }
            } else {
                lblmsg = "SMS already sent.";
            }
        }
        return lblmsg;
    }

    /// <summary>
    /// A client is taken from the factory on each call. Any exception, including the one
    /// GetStringAsync throws for a non-success status, becomes the string '0'.
    /// </summary>
    private async Task<string> ApiCall(string url)
    {
        var httpClient = _httpClientFactory.CreateClient();
        try
        {
            return await httpClient.GetStringAsync(url);
        }
        catch
        {
            return "0";
        }
    }

}
