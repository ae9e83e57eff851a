/*
 * Exercises the connector's read endpoints over HTTP through a shared host fixture. It covers
 * anonymous access, listing a root and its children, item info, breadcrumbs, search, OData query
 * options, refusals for paths outside the allowed list, unknown ids and a live reload of the
 * settings file. Every test gets ids from host.IdOf and reads JSON through host.GetJson. The tests
 * rely on the fixture's share holding a docs folder with report.txt and a ten-byte notes.txt. The
 * fixture is shared through the xUnit collection, so folders and settings changes made here are
 * seen by the other tests in that collection.
 */
using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>
/// The connector's start and item reads, through the running pipeline.
/// </summary>
[Collection(ConnectorCollection.Name)]
public class ConnectorReadTests(ConnectorHost host)
{
    /// <summary>
    /// Turns an OData feed's value array into the Name of each entry. The null-forgiving operator
    /// assumes every entry has a string Name. A missing value or Name property makes GetProperty
    /// throw.
    /// </summary>
    private static IEnumerable<string> Names(JsonElement feed) => feed.GetProperty("value").EnumerateArray().Select(x => x.GetProperty("Name").GetString()!);

    [Fact]
    public async Task Home_page_answers_without_sign_in_and_items_need_it()
    {
        // The anonymous client has no sign-in. The home page must still answer 200, while the same
        // client gets 401 for an item read by path.
        var response = await host.Anonymous.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("CifsConnector", await response.Content.ReadAsStringAsync());
        // The share path is escaped so that characters such as spaces or ampersands in it cannot
        // break the query string.
        var item = await host.Anonymous.GetAsync("/v3/Items/ByPath?path=" + Uri.EscapeDataString(host.Share));
        Assert.Equal(HttpStatusCode.Unauthorized, item.StatusCode);
    }

    [Fact]
    public async Task Root_by_path_lists_its_children_and_each_child_finds_its_way_back()
    {
        // IdOf with no argument gives the share root's id, whose item is named share.
        string rootId = await host.IdOf();
        // setRoot=true must answer with a cookie named sfroot followed by the root id. The
        // breadcrumbs test below builds the same kind of cookie by hand.
        var setRoot = await host.Client.GetAsync($"/v3/Items({rootId})?setRoot=true");
        Assert.Contains(setRoot.Headers.GetValues("Set-Cookie"), c => c.StartsWith($"sfroot{rootId}="));
        var root = JsonDocument.Parse(await setRoot.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("MeldaRix.Api.Models.Folder", root.GetProperty("odata.type").GetString());
        Assert.Equal("share", root.GetProperty("Name").GetString());

        var children = await host.GetJson($"/v3/Items({rootId})/Children");
        // Subset is used rather than Equal because other tests in the collection add folders under
        // the share root. Only the seeded children can be counted on.
        Assert.Subset(Names(children).ToHashSet(), new HashSet<string> { "docs", "notes.txt" });
        var notes = children.GetProperty("value").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == "notes.txt");
        Assert.Equal("MeldaRix.Api.Models.File", notes.GetProperty("odata.type").GetString());
        // notes.txt is seeded with ten bytes, the same digits that the download test reads back.
        Assert.Equal(10, notes.GetProperty("FileSizeBytes").GetInt32());

        // The docs id is taken from the listing, so the Parent and relative ByPath lookups are
        // checked against ids the server produced rather than ids the fixture computed.
        string docsId = children.GetProperty("value").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == "docs").GetProperty("Id").GetString()!;
        var parent = await host.GetJson($"/v3/Items({docsId})/Parent");
        Assert.Equal("share", parent.GetProperty("Name").GetString());

        // ByPath on a folder id resolves the path relative to that folder, so report.txt here
        // means docs/report.txt.
        var report = await host.GetJson($"/v3/Items({docsId})/ByPath?path=report.txt");
        Assert.Equal("report.txt", report.GetProperty("FileName").GetString());
    }

    [Fact]
    public async Task Info_tells_what_the_user_may_do()
    {
        var info = await host.GetJson($"/v3/Items({await host.IdOf("docs")})/Info");
        Assert.True(info.GetProperty("CanAddFolder").GetBoolean());
        Assert.True(info.GetProperty("CanDownload").GetBoolean());
    }

    [Fact]
    public async Task Breadcrumbs_lead_from_the_root_to_the_item()
    {
        // Asks for breadcrumbs with a root cookie built by hand, so each call chooses which item
        // counts as the root for that request.
        async Task<IEnumerable<string>> Breadcrumbs(string rootId, string itemPath)
        {
            // The cookie value is a reference to the given root id, encoded with the model's own
            // Encode rather than copied from a setRoot response.
            var rootCookie = $"sfroot{rootId}={new MeldaRix.Api.Models.RemoteReference { ItemIdPath = "/", ChildItemId = rootId }.Encode(true)}";
            var request = new HttpRequestMessage(HttpMethod.Get, $"/v3/Items({await host.IdOf(itemPath)})/Breadcrumbs");
            request.Headers.Add("Cookie", rootCookie);
            var response = await host.Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // The body is passed as the failure message, so a server error shows its text in the
            // test output.
            Assert.True(response.IsSuccessStatusCode, body);
            return Names(JsonDocument.Parse(body).RootElement);
        }
        string rootId = await host.IdOf();
        // Marks the share root through setRoot before breadcrumbs are asked for under that root.
        await host.GetJson($"/v3/Items({rootId})?setRoot=true");
        // The trail for docs/report.txt runs from the root down to its parent, docs, and leaves
        // out the item itself.
        Assert.Equal(["share", "docs"], await Breadcrumbs(rootId, "docs/report.txt"));
        // A known root that is not above the item leads to no breadcrumbs.
        Assert.Empty(await Breadcrumbs(await host.IdOf("docs"), "notes.txt"));
    }

    [Fact]
    public async Task Search_finds_a_file_by_name_below_the_folder()
    {
        // Searching from the root reaches report.txt inside docs, so the search goes below direct
        // children, and exactly one name matches.
        var found = await host.GetJson($"/v3/Items({await host.IdOf()})/Search?query=report");
        Assert.Equal(["report.txt"], Names(found));
    }

    [Fact]
    public async Task Children_honour_the_OData_query_options()
    {
        // isof filters by OData type and keeps only plain files directly under the root; notes.txt
        // is the only one seeded there.
        var files = await host.GetJson($"/v3/Items({await host.IdOf()})/Children?$filter=isof('MeldaRix.Api.Models.File')");
        Assert.Equal(["notes.txt"], Names(files));
        var all = Names(await host.GetJson($"/v3/Items({await host.IdOf()})/Children")).ToList();
        // The expected page is computed from the unfiltered listing: sort descending in the
        // current culture, skip one, take one. For children docs, notes.txt and threaded, that
        // gives threaded, notes.txt, docs, so the page holds notes.txt.
        var page = await host.GetJson($"/v3/Items({await host.IdOf()})/Children?$orderby=Name desc&$skip=1&$top=1");
        Assert.Equal(all.OrderByDescending(x => x, StringComparer.CurrentCulture).Skip(1).Take(1), Names(page));
        // odata.count counts every child before skip and top are applied, so it equals the size of
        // the full listing.
        Assert.Equal(all.Count, page.GetProperty("odata.count").GetInt32());
    }

    [Fact]
    public async Task A_path_outside_the_allowed_list_is_refused()
    {
        // other is created beside the share under the host root, so it is outside the allowed
        // list. It is asked for as an absolute path with a leading slash.
        Directory.CreateDirectory(Path.Combine(host.Root, "other"));
        var response = await host.Client.GetAsync("/v3/Items/ByPath?path=" + Uri.EscapeDataString("/" + Path.Combine(host.Root, "other")));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // A relative path with .. from the root would step out of the share and must be refused
        // the same way.
        var escape = await host.Client.GetAsync($"/v3/Items({await host.IdOf()})/ByPath?path=" + Uri.EscapeDataString("../other"));
        Assert.Equal(HttpStatusCode.Forbidden, escape.StatusCode);
        // A sibling share whose name begins with the allowed share's name is not allowed.
        Directory.CreateDirectory(host.LocalShare + "2");
        var sibling = await host.Client.GetAsync("/v3/Items/ByPath?path=" + Uri.EscapeDataString(host.Share + "2"));
        Assert.Equal(HttpStatusCode.Forbidden, sibling.StatusCode);
    }

    [Fact]
    public async Task An_unknown_id_is_not_found()
    {
        var response = await host.Client.GetAsync("/v3/Items(bm90LWFuLWlk)");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task A_settings_file_changed_while_running_takes_effect()
    {
        // The settings text is read once, so the finally block can write back exactly what was
        // there.
        string settings = Path.Combine(host.Root, "Configs", "networkshareconnector-settings.json"), text = File.ReadAllText(settings);
        // A folder of its own keeps the repeated folder creation away from other tests' folders.
        string parent = await host.NewFolder("settings");
        async Task CreateFolderAnswers(HttpStatusCode expected)
        {
            // The file watcher reads the change a moment later.
            var status = HttpStatusCode.OK;
            // Polls up to 50 times, 100 ms apart (about five seconds). It posts the same creation
            // with overwrite=true so that a repeat succeeds while writing is on, and stops as soon
            // as the status matches.
            for (var i = 0; i < 50 && (status = (await host.Client.PostAsJsonAsync($"/v3/Items({parent})/Folder?overwrite=true", new { Name = "plans" })).StatusCode) != expected; i++)
                await Task.Delay(100);
            Assert.Equal(expected, status);
        }
        try
        {
            // Flips the write switch by plain text replacement. The file must contain that exact
            // spelling with no spaces, or nothing changes and the poll runs out.
            File.WriteAllText(settings, text.Replace("\"IsWriteEnable\":true", "\"IsWriteEnable\":false"));
            await CreateFolderAnswers(HttpStatusCode.Forbidden);
        }
        finally
        {
            // Restores the original text and waits until writing works again, so later tests in
            // the collection do not meet a connector that refuses writes.
            File.WriteAllText(settings, text);
            await CreateFolderAnswers(HttpStatusCode.OK);
        }
    }
}
