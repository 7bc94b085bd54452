/*
 * Exercises AttandanceCls as a console program. GetMyMonthList fills one list in memory, while
 * qurattuid and qurattstatus each give a query with its text and value columns, which Bind runs
 * over SqlClient and data-binds into a new list. Print shows each item as text=value, with a star
 * before the selected one. The last line looks a group up by a name whose case differs from the
 * stored one.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Web.UI.WebControls;

// Fills drop-downs as a Web Forms page would, from schooldb at SCHOOLDB_CONNECTION, and looks a group up.
public static class Program
{
    public static void Main()
    {
        var attendance = new AttandanceCls();
        var months = new DropDownList();
        attendance.GetMyMonthList(months);
        Print("Months", months);
        Print("Users", Bind(attendance.qurattuid));
        Print("Statuses", Bind(attendance.qurattstatus));
        var groups = new GridViewGroupList { new GridViewGroup { Name = "Class A" }, new GridViewGroup { Name = "Class B" } };
        Console.WriteLine("Group 'class b': " + groups["class b"].Name);
    }

    private static DropDownList Bind(string[] source)
    {
        var list = new DropDownList { DataTextField = source[1], DataValueField = source[2] };
        using (var con = new SqlConnection(ACC_ConnectionClass.connectionStringSQL()))
        {
            con.Open();
            // DataBind consumes the reader here, while the connection is still open; the using
            // block closes it only after binding.
            list.DataSource = new SqlCommand(source[0], con).ExecuteReader();
            list.DataBind();
        }
        return list;
    }

    private static void Print(string title, DropDownList list)
    {
        var items = list.Items.Cast<ListItem>().Select(item => (item.Selected ? "*" : "") + item.Text + "=" + item.Value);
        Console.WriteLine(title + ": " + string.Join(", ", items));
    }
}
