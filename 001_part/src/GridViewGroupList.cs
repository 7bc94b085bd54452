/*
 * A list of GridViewGroup items that can also be looked up by name, ignoring case, through a
 * string indexer.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class GridViewGroupList : List<GridViewGroup>
{
    public GridViewGroup this[string name]
    {
        get
        {
            return FindGroupByName(name);
        }
    }

    public GridViewGroup FindGroupByName(string name)
    {
        foreach (GridViewGroup group in this)
        {
            // Returns the first match, so a later group with a duplicate name cannot be reached by
            // name; no match returns null.
            if (group.Name.ToLower() == name.ToLower())
            {
                return group;
            }
        }

        return null;
    }
}
