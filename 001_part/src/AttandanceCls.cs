/*
 * Fills a month drop-down with the twelve month names and selects the current UTC month. It also
 * holds two query arrays, each a SELECT text followed by the two column names it returns.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.UI;

public class AttandanceCls
{

    public void GetMyMonthList(DropDownList ddl)
    {
        DateTime startMonth = Convert.ToDateTime("1/1/2000");
        for (int i = 0; i < 12; i++)
        {
            // Adding i months to 1 January 2000 gives January to December; for example, i = 2
            // gives text "March" and value "3".
            DateTime newMonth = startMonth.AddMonths(i);
            ListItem item = new ListItem();
            item.Text = newMonth.ToString("MMMM");
            item.Value = newMonth.Month.ToString();
            ddl.Items.Add(item);
        }
        ddl.Items.FindByValue(DateTime.UtcNow.Month.ToString()).Selected = true;
    }
    public string[] qurattuid = new[] { "SELECT Att_Uname, MachineUid_FK FROM AttUserDetail", "Att_Uname", "MachineUid_FK" };
    public string[] qurattstatus = new[] { "SELECT StatusName, AttStatusID FROM AttandanceStatus", "StatusName", "AttStatusID" };
}
