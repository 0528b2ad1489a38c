/*
 * Handles a change of the list type on the default page. It resets page state, picks which of
 * three document grids to show, and loads the current user's settings from the database. Three
 * queries run in order on one connection. The user's row in login9 gives an organisation key and a
 * restriction flag, that key finds a top-level login9 row, and DropDownList2's value is resolved
 * to a number in rekv. The restriction flag and DropDownList3's status choice then pick one SELECT
 * text for each of the three data sources. Results are written to session slots, and all three
 * grids are rebound at the end.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

public partial class _Default : System.Web.UI.Page
{
    /// <summary>
    /// Runs on postback when DropDownList1 changes. Session["baas"], Session["aab"], Session["aad"]
    /// and Session["vivas"] are all written before the grids are bound, and the SelectCommand texts
    /// are set before binding too, so new steps must keep this order.
    /// </summary>
    protected void DropDownList1_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Помечаем что загрузилась новая страница
        Session["nini"] = 0;

        // These are three separate ifs, not an else-if chain, and each one sets all three Visible
        // flags. A matching value therefore shows exactly one grid. A value that matches none of
        // the three leaves the grids' visibility as it was.
        if (DropDownList1.SelectedValue == "Входящие")
        {
            GridView1.Visible = true;
            GridView2.Visible = false;
            GridView3.Visible = false;
        }
        if (DropDownList1.SelectedValue == "Исходящие")
        {
            GridView1.Visible = false;
            GridView2.Visible = true;
            GridView3.Visible = false;
        }
        if (DropDownList1.SelectedValue == "Внутренние")
        {
            GridView1.Visible = false;
            GridView2.Visible = false;
            GridView3.Visible = true;
        }

        // These session values are reset on every list-type change, before any query runs. They
        // keep their start values even if a query below throws.
        Session["sese"] = "";
        Session["dese"] = 1;

        Session["serr"] = "";

        // Panel3 is shown and Panels 4 to 6 are hidden for every list type, whatever DropDownList1
        // holds.
        Panel3.Visible = true;
        Panel4.Visible = false;
        Panel5.Visible = false;
        Panel6.Visible = false;

        // 1 is the fallback for Session["baas"]. It is replaced only when rekv has a row for
        // DropDownList2's value, so a value with no match leaves Session["baas"] at 1.
        decimal orgNumber = 1;
        Session["baas"] = orgNumber;

        // These defaults stay when the user row is missing. The organisation is then 'не задан',
        // and restricted = true keeps the assignment filter on.
        string org = "не задан";
        Boolean restricted = true;

        using (SqlConnection connection = new SqlConnection(GetConnectionStringByName("DefaultConnection")))
        {
            // The user is looked up by Session["usverr"]. Convert.ToString turns a missing session
            // entry into an empty string, so the query then matches only a row whose text is
            // empty.
            string sql = "SELECT parent, viv FROM login9 where text = @usverr;";
            SqlCommand command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@usverr", Convert.ToString(Session["usverr"]));
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                // When several rows match, each pass overwrites org, restricted and both session
                // slots, so the last row read wins. GetString and GetBoolean throw on NULL, so
                // parent and viv must be non-null for any matched user.
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetBoolean(1));
                    Session["aab"] = reader.GetString(0);
                    org = reader.GetString(0);
                    restricted = reader.GetBoolean(1);
                    Session["vivas"] = reader.GetBoolean(1);
                }

            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            // Each reader must be closed before the next ExecuteReader on this connection. A
            // connection carries one open reader at a time unless multiple active result sets are
            // enabled.
            reader.Close();
            // This query needs org from the first query, so the two must stay in this order. With
            // no user row it searches for the key 'не задан'. Session["aad"] is written only when
            // a row matches; otherwise it keeps whatever was stored earlier.
            sql = "SELECT text, parent FROM login9 where [key] = @org and parent = '0_' ;";
            command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@org", org);
            reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetString(1));
                    Session["aad"] = reader.GetString(0);
                }

            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();
            // DropDownList2's selected value is the lookup name. A matching nn replaces the
            // default 1 in Session["baas"], and with several matches the last one read is kept.
            sql = "SELECT nn FROM rekv where naim=@naim;";
            command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetDecimal(0));
                    Session["baas"] = reader.GetDecimal(0);
                }

            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();
            // The connection is closed before the filter block, because building the SelectCommand
            // texts needs no database access.
            connection.Close();


            // Настройка фильтров
            if (DropDownList3.SelectedValue == "Все")
            {
                // When restricted is false the user sees every document of the organisation in
                // @bassa. When restricted is true, only rows where one of pop1..pop5 equals @uusa or
                // @adda are shown. The values for those parameters are bound by the data sources
                // themselves.
                if (restricted == false)
                {
                    // Style 104 is the dd.mm.yyyy date format, so a date is shown as 05.03.2021.
                    // The nmm column keeps nmestonah only when it is numeric and holds nothing but
                    // digits, signs and spaces. Anything else becomes '' and CAST turns that into
                    // 0. So '12' gives 12, and '12a' or '1.5' gives 0.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    // Across every branch, vx is sorted by nom and shows dkk built from dkk0. The
                    // is and vnu tables are sorted by nomis and show dsk built from dsk0.
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // The pop1..pop5 tests are grouped in parentheses because AND binds tighter
                    // than OR. Without the grouping, a row matching any single pop test would be
                    // returned whatever its org.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // For vx an unexecuted document has an empty dsnk0; for is and vnu it has an empty
            // datisp0. A NULL in those columns fails both ='' here and <>'' under "Исполненные".
            // Such rows show only under "Все" or "На контроле".
            if (DropDownList3.SelectedValue == "Не исполненные")
            {
                if (restricted == false)
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // Documents under control are those with ktr=1 in vx but kon=1 in is and vnu. Apart
            // from that test these texts match the "Все" ones, including the restricted variant.
            if (DropDownList3.SelectedValue == "На контроле")
            {
                if (restricted == false)
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // This branch mirrors the unexecuted filter with <>'' on the same columns. If
            // DropDownList3 holds none of the four values, no branch runs and each data source
            // keeps the SelectCommand it already had.
            if (DropDownList3.SelectedValue == "Исполненные")
            {
                if (restricted == false)
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }

        // All three grids are rebound, hidden ones included, after every SelectCommand and session
        // value above is set. Whichever grid is visible is therefore bound in this same request.
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();

        // Session["jura0"] is written after binding, and even when DropDownList1 matched none of
        // the three list types.
        Session["jura0"] = DropDownList1.SelectedValue;

        // Загрузилась новая страница
        Session["nini"] = 0;
        // Session["nini"] is set to 0 both at the start and here. Session["pepe"] is reset only
        // here, as the last step after binding.
        Session["pepe"] = 0;
    }
}
