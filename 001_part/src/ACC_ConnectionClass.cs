using System;
using System.Web;

public class ACC_ConnectionClass
{
    /// <summary>
    /// The SQL Server connection text: the setting SCHOOLDB_CONNECTION where it is set, else a fixed text.
    /// </summary>
    public static string connectionStringSQL()
    {
        return Environment.GetEnvironmentVariable("SCHOOLDB_CONNECTION") ??
            "Data Source=203.0.113.10;Initial Catalog=schooldb;Persist Security Info=True;User ID=school;Password=<PASSWORD>";
    }
}
