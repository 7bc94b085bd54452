using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web.UI.WebControls;
using Xunit;

public class AttendancePartTests
{
    [Fact]
    public void MonthListHoldsJanuaryToDecemberWithThisMonthSelected()
    {
        var months = new DropDownList();
        new AttandanceCls().GetMyMonthList(months);
        var items = months.Items.Cast<ListItem>();
        Assert.Equal(Enumerable.Range(1, 12).Select(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName), items.Select(item => item.Text));
        Assert.Equal(Enumerable.Range(1, 12).Select(month => month.ToString()), items.Select(item => item.Value));
        // The expected selection is the UTC month, not the local one; around a month boundary the
        // two can differ.
        Assert.Equal(DateTime.UtcNow.Month.ToString(), months.SelectedValue);
    }

    [Fact]
    public void DropDownSourcesBindFromSchooldb()
    {
        // For the length of the block, SCHOOLDB_CONNECTION points at a fresh database, and the
        // expected rows come from its sample data.
        using (StandIn.SqlServer())
        {
            var attendance = new AttandanceCls();
            Assert.Equal(new[] { "Front gate:1", "Staff room:2" }, Bind(attendance.qurattuid));
            Assert.Equal(new[] { "Present:1", "Absent:2" }, Bind(attendance.qurattstatus));
        }
    }

    [Fact]
    public void GroupLookupIgnoresCaseTakesTheFirstMatchAndGivesNullForNone()
    {
        var first = new GridViewGroup { Name = "Class A" };
        var groups = new GridViewGroupList { new GridViewGroup { Name = "Class B" }, first, new GridViewGroup { Name = "class a" } };
        // Two names match "CLASS a" when case is ignored; the one earlier in the list wins, and
        // the indexer and FindGroupByName agree on it.
        Assert.Same(first, groups["CLASS a"]);
        Assert.Same(first, groups.FindGroupByName("class A"));
        Assert.Null(groups["Class C"]);
    }

    // As a page binds a drop-down: [0] the query, [1] the text column, [2] the value column.
    private static string[] Bind(string[] source)
    {
        var list = new DropDownList { DataTextField = source[1], DataValueField = source[2] };
        using (var con = new SqlConnection(ACC_ConnectionClass.connectionStringSQL()))
        {
            con.Open();
            list.DataSource = new SqlCommand(source[0], con).ExecuteReader();
            list.DataBind();
        }
        return list.Items.Cast<ListItem>().Select(item => item.Text + ":" + item.Value).ToArray();
    }
}
