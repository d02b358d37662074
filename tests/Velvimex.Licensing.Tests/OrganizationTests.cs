using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Velvimex.Licensing.Tests;

[Collection("api")]
public class OrganizationTests(ApiFixture api)
{
    private static string Organization(string name, string description, string contact = "Anna", string media = "Mastodon") => $$$"""
        {"name":"{{{name}}}","description":"{{{description}}}","contacts":{"webSiteUrl":"https://example.com","eMail":"info@example.com",
         "contactList":[{"title":1,"name":"{{{contact}}}","eMail":"a@example.com","phone":"1","position":"CEO","socialMedias":[{"name":"{{{media}}}","account":"@a"}]}]}}
        """;

    [Fact]
    public async Task CreateAndGet_GiveBackTheOrganizationWithContacts()
    {
        var id = await api.PostJsonAsync("/ajax/organization", Organization("Get Org", "makers"));

        var organization = await api.GetAsync($"/ajax/organization/{id}");
        Assert.Equal((id, "Get Org", "makers"), ((int)organization["id"], (string)organization["name"], (string)organization["description"]));
        Assert.Equal("https://example.com", (string)organization["contacts"]["webSiteUrl"]);
        var contact = organization["contacts"]["contactList"][0];
        Assert.Equal(("Anna", 1, "Mastodon"), ((string)contact["name"], (int)contact["title"], (string)contact["socialMedias"][0]["name"]));
    }

    [Fact]
    public async Task ListAndCount_SearchSortAndPage()
    {
        var marker = Guid.NewGuid().ToString("N");
        await api.PostJsonAsync("/ajax/organization", Organization("B Org", $"D{marker}"));
        await api.PostJsonAsync("/ajax/organization", Organization("C Org", "none", contact: $"C{marker}"));
        await api.PostJsonAsync("/ajax/organization", Organization("A Org", "none", media: $"M{marker}"));

        async Task<string[]> Names(string query) => (await api.GetAsync($"/ajax/organization?$search={marker.ToUpperInvariant()}{query}")).AsArray().Select(o => (string)o["name"]).ToArray();
        Assert.Equal(["A Org", "B Org", "C Org"], await Names(""));
        Assert.Equal(["C Org", "B Org", "A Org"], await Names("&$sort=name&$sort-direction=desc"));
        Assert.Equal(["B Org"], await Names("&$count=1&$skip=1"));
        Assert.Equal(3, (int)await api.GetAsync($"/ajax/organization/count?$search={marker}"));
    }

    [Fact]
    public async Task ReplaceAndDelete()
    {
        var first = await api.PostJsonAsync("/ajax/organization", Organization("Old", "old"));
        var second = await api.PostJsonAsync("/ajax/organization", Organization("Other", "other"));

        (await api.SendJsonAsync(HttpMethod.Put, $"/ajax/organization/{first}", """{"name":"New","description":"new","contacts":{"contactList":[]}}""")).EnsureSuccessStatusCode();
        Assert.Equal("New", (string)(await api.GetAsync($"/ajax/organization/{first}"))["name"]);

        var deleted = await api.SendJsonAsync(HttpMethod.Delete, "/ajax/organization", $"[{first},{second}]");
        Assert.Equal(2, await deleted.Content.ReadFromJsonAsync<int>());
        Assert.Equal(0, api.Db(db => db.Organizations.Count(o => o.Id == first || o.Id == second)));
    }

    [Fact]
    public async Task Patch_ChangesFieldsContactsAndSocialMedias()
    {
        var id = await api.PostJsonAsync("/ajax/organization", Organization("Patch Org", "d"));
        var url = $"/ajax/organization/{id}";
        var contactId = (int)(await api.GetAsync(url))["contacts"]["contactList"][0]["id"];
        var contactPath = $"/contacts/contactList/{contactId}";

        await api.PatchAsync(url, $$$"""
            [{"op":"replace","path":"/name","value":"Patched"},{"op":"replace","path":"/description","value":"d2"},
             {"op":"replace","path":"/contacts/webSiteUrl","value":"https://w2"},{"op":"replace","path":"/contacts/eMail","value":"e2@x"},
             {"op":"add","path":"/contacts/contactList/-","value":{"title":2,"name":"Bob","eMail":"b@x","phone":"2","position":"CTO"}},
             {"op":"replace","path":"{{{contactPath}}}/title","value":3},{"op":"replace","path":"{{{contactPath}}}/name","value":"Annie"},
             {"op":"replace","path":"{{{contactPath}}}/phone","value":"99"},{"op":"replace","path":"{{{contactPath}}}/position","value":"CFO"},
             {"op":"replace","path":"{{{contactPath}}}/eMail","value":"annie@x"},
             {"op":"add","path":"{{{contactPath}}}/socialMedias","value":{"name":"X","account":"@ax"}}]
            """);
        var organization = await api.GetAsync(url);
        Assert.Equal(("Patched", "d2", "https://w2", "e2@x"), ((string)organization["name"], (string)organization["description"],
            (string)organization["contacts"]["webSiteUrl"], (string)organization["contacts"]["eMail"]));
        var contacts = organization["contacts"]["contactList"].AsArray();
        var anna = contacts.Single(c => (int)c["id"] == contactId);
        Assert.Equal((3, "Annie", "99", "CFO", "annie@x"), ((int)anna["title"], (string)anna["name"], (string)anna["phone"], (string)anna["position"], (string)anna["eMail"]));
        Assert.Equal(["Mastodon", "X"], anna["socialMedias"].AsArray().Select(m => (string)m["name"]));
        var bob = contacts.Single(c => (string)c["name"] == "Bob");

        var mediaPath = $"{contactPath}/socialMedias/{(int)anna["socialMedias"][0]["id"]}";
        await api.PatchAsync(url, $$"""
            [{"op":"replace","path":"{{mediaPath}}/name","value":"Masto"},{"op":"replace","path":"{{mediaPath}}/account","value":"@annie"},
             {"op":"remove","path":"{{contactPath}}/socialMedias/{{(int)anna["socialMedias"][1]["id"]}}"},
             {"op":"remove","path":"/contacts/contactList/{{(int)bob["id"]}}"}]
            """);
        contacts = (await api.GetAsync(url))["contacts"]["contactList"].AsArray();
        var media = Assert.Single(Assert.Single(contacts)["socialMedias"].AsArray());
        Assert.Equal(("Masto", "@annie"), ((string)media["name"], (string)media["account"]));
    }
}
