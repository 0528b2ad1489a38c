/*
 * Rebuilds three grids of records whenever the organisation chosen in DropDownList2 changes. The
 * handler first resets several session values. On one connection it then reads the current user's
 * login9 row (matched by Session["usverr"]), a second login9 row keyed by that user's parent
 * value, and the rekv number for the chosen organisation, storing the results in session. Next it
 * picks a status filter from DropDownList3's value, using a narrower variant when the user's viv
 * flag is set. It assigns the resulting SELECT text to SqlDataSource1–3 and finally rebinds
 * GridView1–3.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data;

public partial class _Default : System.Web.UI.Page
{
    // The organisation whose lists were built last.
    string selectedOrganisation;

    /// <summary>
    /// Returns the connection string of that name from web.config, or null where there is none.
    /// </summary>
    static string GetConnectionStringByName(string name)
    {
        // The ConnectionStrings indexer returns null for an unknown name, and the next line passes
        // that null on, so the SqlConnection built in the handler has no usable connection string
        // and its Open call fails.
        System.Configuration.ConnectionStringSettings settings = System.Configuration.ConfigurationManager.ConnectionStrings[name];
        return settings == null ? null : settings.ConnectionString;
    }

    /// <summary>
    /// Runs on postback when DropDownList2's selection changes. The queries must finish before the
    /// SelectCommand assignments, and those before the DataBind calls, because each grid runs its
    /// data source's current command only when it binds. If any query throws, the finally block
    /// disposes the connection and the exception leaves the handler before any grid rebinds. The
    /// session resets at the top have already taken effect by then.
    /// </summary>
    protected void DropDownList2_SelectedIndexChanged(object sender, EventArgs e)
    {
        Session["pepe"] = 0;
        Session["serr"] = "";
        Session["sese"] = "";
        Session["dese"] = 1;

        // These defaults survive when queries find nothing. Session["baas"] stays 1 without a rekv
        // match, and org keeps its placeholder text, which the second login9 query then looks up
        // literally. restricted stays true, so a user with no login9 row gets the pop-filtered
        // commands.
        decimal orgNumber = 1;
        string org = "не задан";
        bool restricted = true;
        Session["baas"] = orgNumber;

        SqlConnection con = new SqlConnection(GetConnectionStringByName("DefaultConnection"));
        try
        {
            // Получаем информацию о пользователе

            SqlCommand cmd = new SqlCommand(@"SELECT parent, viv FROM login9 where text = @usverr;", con);
            // Convert.ToString turns a missing session entry into an empty string rather than
            // null, so an absent user name simply matches no rows unless some login9 row has empty
            // text.
            cmd.Parameters.AddWithValue("@usverr", Convert.ToString(Session["usverr"]));
            con.Open();
            SqlDataReader dr = cmd.ExecuteReader();
            if (dr.HasRows)
            {
                // If several rows match, the last row read wins for org, restricted and the session
                // values.
                while (dr.Read())
                {
                    Console.WriteLine(dr.GetString(0) + "\t" +
                        dr.GetBoolean(1));
                    // GetString and GetBoolean throw on a NULL column, so a NULL parent or viv
                    // ends the handler here.
                    Session["aab"] = dr.GetString(0);
                    org = dr.GetString(0);
                    // When viv is true, the user later sees only rows whose pop1–pop5 columns
                    // match @uusa or @adda. When it is false, the user sees every row of the
                    // organisation.
                    restricted = dr.GetBoolean(1);
                    Session["vivas"] = dr.GetBoolean(1);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            // The reader must be closed before the next ExecuteReader on this connection, because
            // a SqlConnection allows only one open reader at a time unless MARS is enabled.
            dr.Close();

            // Uses org, the user's parent value, as the [key] of a second login9 lookup limited to
            // rows whose parent is '0_'. The last match's text goes to Session["aad"]. With no
            // match, Session["aad"] keeps whatever it held before, since it is not reset above.
            cmd = new SqlCommand(@"SELECT text, parent FROM login9 where [key] = @key and parent = '0_' ;", con);
            cmd.Parameters.AddWithValue("@key", org);
            dr = cmd.ExecuteReader();
            if (dr.HasRows)
            {
                while (dr.Read())
                {
                    Console.WriteLine(dr.GetString(0) + "\t" +
                        dr.GetString(1));
                    Session["aad"] = dr.GetString(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            dr.Close();
            cmd = new SqlCommand(@"SELECT nn FROM rekv where naim=@naim;", con);
            // The selected value of DropDownList2 is matched against rekv.naim. The last matching
            // row's nn, read as a decimal, replaces the default 1 in Session["baas"]. Example: an
            // organisation with no rekv row leaves Session["baas"] at 1.
            cmd.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            dr = cmd.ExecuteReader();
            if (dr.HasRows)
            {
                while (dr.Read())
                {
                    Console.WriteLine(dr.GetDecimal(0));
                    Session["baas"] = dr.GetDecimal(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            dr.Close();
            // All reads are done before the commands are built, so restricted reflects this user when
            // the branches below run.
            con.Close();

            // The four ifs compare DropDownList3's value as exact text, and the values differ, so
            // at most one branch runs. Any other value leaves all three SelectCommands as they
            // were before this call.
            if (DropDownList3.SelectedValue == "Все")
            {
                if (!restricted)
                {
                    // Every command returns all columns plus datt and dkk or dsk as dd.mm.yyyy
                    // text (CONVERT style 104), and nmm as an integer taken from nmestonah. The
                    // CASE keeps nmestonah only if ISNUMERIC accepts it and it holds nothing but
                    // digits, spaces, plus and minus signs. Otherwise it yields '', which SQL
                    // Server casts to 0. Example: '12' gives 12, while '1.5' and 'abc' both give
                    // 0. vx is ordered by nom descending; is and vnu by nomis descending.
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // The restricted variant adds one condition: at least one of pop1 to pop5 must
                    // equal @uusa or @adda. Like @bassa, these parameters get no values in this
                    // method.
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // Not executed means vx rows with an empty dsnk0, and is and vnu rows with an empty
            // datisp0. A NULL in those columns matches neither = '' nor <> '', so such rows appear
            // only under the Все filter.
            if (DropDownList3.SelectedValue == "Не исполненные")
            {
                if (!restricted)
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // On control: vx tests its ktr column, while is and vnu test kon, each compared with
            // 1.
            if (DropDownList3.SelectedValue == "На контроле")
            {
                if (!restricted)
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            // This branch is the complement of the not-executed one. The same date column must be
            // non-empty, so any row with a non-NULL value falls into exactly one of the two.
            if (DropDownList3.SelectedValue == "Исполненные")
            {
                if (!restricted)
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = @"SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CAST((case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) AS INT) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }
        finally
        {
            // Dispose closes the connection when an exception skipped the con.Close call inside
            // the try.
            if (con != null)
            {
                con.Dispose();
            }
        }

        // Обновляем GridView
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();

        // These lines run only after all three grids have bound without error.
        // selectedOrganisation lives only for this request, because the page object is recreated
        // on each request, so Session["orgaa"] is what carries the choice forward.
        Session["organ"] = "Yes";
        selectedOrganisation = DropDownList2.SelectedValue;
        Session["orgaa"] = selectedOrganisation;
    }
}
