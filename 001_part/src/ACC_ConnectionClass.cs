using System.Web;

public class ACC_ConnectionClass
{
    /// <summary>
    /// Every call returns the same fixed SQL Server connection text.
    /// </summary>
    public static string connectionStringSQL()
    {
        return "Data Source=203.0.113.10;Initial Catalog=schooldb;Persist Security Info=True;User ID=school;Password=<PASSWORD>";
    }
}
