/*
 * End-to-end tests of the page. One Site fixture runs start.sh with tests/data.sql for the whole
 * test class. Each test builds its own Browser, which signs in through the query string, posts the
 * form back as lists change and reads row numbers from the grids in the returned HTML. Because
 * each Browser keeps its own cookies, sessions never mix between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// Starts the site as start.sh does, with the tests' data, and stops it after the tests.
public sealed class Site : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder, where start.sh must be found; moving the output
    /// path breaks this.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly Process process;

    public Site()
    {
        process = Process.Start(new ProcessStartInfo("bash", "start.sh tests/data.sql") { WorkingDirectory = Root });
        using var client = new HttpClient();
        // Polls once a second for up to three minutes. A refused connection surfaces from .Result
        // as AggregateException and, like a non-success status, just means the site is not up yet.
        for (var until = DateTime.Now.AddMinutes(3); DateTime.Now < until; Thread.Sleep(1000))
        {
            try
            {
                if (client.GetAsync(Browser.Address).Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException)
            {
            }
        }
        throw new TimeoutException("the site did not start");
    }

    /// <summary>
    /// Kills bash together with every process it started, so the servers do not outlive the tests.
    /// </summary>
    public void Dispose() => process.Kill(entireProcessTree: true);
}

// Drives the page as a browser does: it posts the form back with its hidden fields, the list
// that changed as __EVENTTARGET and the values of the three lists.
public sealed class Browser
{
    public const string Address = "http://127.0.0.1:8080/Default.aspx";
    readonly HttpClient client = new(new HttpClientHandler { CookieContainer = new CookieContainer() });
    readonly string query;
    string page;
    /// <summary>
    /// Status is only set by the caller, because Choose changes Type for DropDownList1 and
    /// Organisation for any other list name.
    /// </summary>
    public string Type = "Входящие", Organisation = "Первая", Status = "Все";

    public Browser(string user)
    {
        // Every request carries ?user=, so SignIn sets the session user on each one, not only the
        // first.
        query = "?user=" + Uri.EscapeDataString(user);
        page = client.GetStringAsync(Address + query).Result;
    }

    public void Choose(string list, string value)
    {
        if (list == "DropDownList1") Type = value; else Organisation = value;
        // Hidden fields such as view state are taken from the last page and HTML-decoded. The
        // regex expects the attributes in exactly this order, so markup written differently would
        // yield none.
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Names the list whose change the page should handle on this post.
        form["__EVENTTARGET"] = list;
        form["DropDownList1"] = Type;
        form["DropDownList2"] = Organisation;
        form["DropDownList3"] = Status;
        var response = client.PostAsync(Address + query, new FormUrlEncodedContent(form)).Result;
        page = response.Content.ReadAsStringAsync().Result;
        // The page is replaced before the check, so a failing status shows the returned error page
        // as the assertion message.
        Assert.True(response.IsSuccessStatusCode, page);
    }

    // The first cell of each row of the grid, or null where the grid is not shown with rows.
    public int[] Rows(string grid)
    {
        var table = Regex.Match(page, $"<table[^>]*id=\"{grid}\".*?</table>", RegexOptions.Singleline);
        if (!table.Success) return null;
        // Header cells are th, not td, so the header row never matches. Rows come back in page
        // order, so expected arrays also fix the sort order.
        return Regex.Matches(table.Value, @"<tr[^>]*>\s*<td[^>]*>\s*(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
    }
}

public class PageTests : IClassFixture<Site>
{
    [Fact]
    public void ListTypeShowsThatTypesGridOnly()
    {
        var browser = new Browser("Админ");
        browser.Choose("DropDownList1", "Исходящие");
        Assert.Equal(new[] { 13, 12, 11 }, browser.Rows("GridView2"));
        Assert.Null(browser.Rows("GridView1"));
        Assert.Null(browser.Rows("GridView3"));
    }

    [Fact]
    public void OrganisationRebuildsTheListsForIt()
    {
        var browser = new Browser("Админ");
        browser.Choose("DropDownList2", "Вторая");
        Assert.Equal(new[] { 5, 4 }, browser.Rows("GridView1"));
        browser.Choose("DropDownList2", "Первая");
        Assert.Equal(new[] { 3, 2, 1 }, browser.Rows("GridView1"));
    }

    [Fact]
    public void RestrictedUserSeesWhatIsAddressedToThemOrTheirUnit()
    {
        var restricted = new Browser("Петров");
        restricted.Choose("DropDownList1", "Исходящие");
        Assert.Equal(new[] { 12, 11 }, restricted.Rows("GridView2"));
        restricted.Choose("DropDownList1", "Входящие");
        Assert.Equal(new[] { 2, 1 }, restricted.Rows("GridView1"));
        restricted.Choose("DropDownList2", "Вторая");
        Assert.Equal(new[] { 4 }, restricted.Rows("GridView1"));

        var unknown = new Browser("Никто");
        unknown.Choose("DropDownList1", "Исходящие");
        Assert.Null(unknown.Rows("GridView2"));
    }

    [Theory]
    [InlineData("Не исполненные", new[] { 3, 1 }, new[] { 13, 11 }, new[] { 21 })]
    [InlineData("Исполненные", new[] { 2 }, new[] { 12 }, new[] { 22 })]
    [InlineData("На контроле", new[] { 1 }, new[] { 11 }, new[] { 22 })]
    public void StatusFiltersEachList(string status, int[] incoming, int[] outgoing, int[] internalOnes)
    {
        // Set before any post, so the first Choose already sends this status.
        var browser = new Browser("Админ") { Status = status };
        foreach (var (type, grid, expected) in new[] { ("Исходящие", "GridView2", outgoing), ("Внутренние", "GridView3", internalOnes), ("Входящие", "GridView1", incoming) })
        {
            browser.Choose("DropDownList1", type);
            Assert.Equal(expected, browser.Rows(grid));
            // Choosing Вторая and then Первая again must leave the same rows, so the status filter
            // has to survive the lists being rebuilt.
            browser.Choose("DropDownList2", "Вторая");
            browser.Choose("DropDownList2", "Первая");
            Assert.Equal(expected, browser.Rows(grid));
        }
    }
}
