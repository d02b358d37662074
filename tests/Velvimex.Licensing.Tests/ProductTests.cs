using System.Globalization;
using System.Net.Http.Json;

namespace Velvimex.Licensing.Tests;

[Collection("api")]
public class ProductTests(ApiFixture api)
{
    private static string Product(string english, string german, string description = "d") => $$"""
        {"names":[{"languageCountryCode":"en-US","string":"{{english}}"},{"languageCountryCode":"de-DE","string":"{{german}}"}],
         "descriptions":[{"languageCountryCode":"en-US","string":"{{description}}"}]}
        """;

    [Fact]
    public async Task CreateGetReplacePatchAndDelete()
    {
        var id = await api.PostJsonAsync("/ajax/product", Product("Zebra", "Zebra DE"));
        var url = $"/ajax/product/({id})";
        Assert.Equal("Zebra", (string)(await api.GetAsync(url))["names"][0]["string"]);

        (await api.SendJsonAsync(HttpMethod.Put, url, Product("Yak", "Yak DE"))).EnsureSuccessStatusCode();
        await api.PatchAsync(url, """[{"op":"replace","path":"/names/1/string","value":"Ochse"},{"op":"add","path":"/descriptions/-","value":{"languageCountryCode":"de-DE","string":"zottelig"}}]""");
        var product = await api.GetAsync(url);
        Assert.Equal(["Yak", "Ochse"], product["names"].AsArray().Select(n => (string)n["string"]));
        Assert.Equal(["d", "zottelig"], product["descriptions"].AsArray().Select(n => (string)n["string"]));

        var deleted = await api.SendJsonAsync(HttpMethod.Delete, url, $"[{id}]");
        Assert.Equal(1, await deleted.Content.ReadFromJsonAsync<int>());
        Assert.Equal(0, api.Db(db => db.Products.Count(p => p.Id == id)));
    }

    [Fact]
    public async Task ListAndCount_SearchLocalizedTextsAndOrderByTheNameOfTheUiCulture()
    {
        var marker = Guid.NewGuid().ToString("N");
        await api.PostJsonAsync("/ajax/product", Product($"A {marker}", "Z"));
        await api.PostJsonAsync("/ajax/product", Product("B", $"Y {marker}"));
        await api.PostJsonAsync("/ajax/product", Product("C", "X", description: marker));
        CultureInfo.CurrentUICulture = new CultureInfo("de-DE");

        async Task<string[]> Names(string query) => (await api.GetAsync($"/ajax/product?$search={marker.ToUpperInvariant()}{query}")).AsArray().Select(p => (string)p["name"]).ToArray();
        Assert.Equal(["X", $"Y {marker}", "Z"], await Names(""));
        Assert.Equal(["Z", $"Y {marker}", "X"], await Names("&$sort=name&$sort-direction=desc"));
        Assert.Equal(3, (int)await api.GetAsync($"/ajax/product/count?$search={marker}"));
    }

    [Fact]
    public async Task AcceptEula_KeepsTheFirstTime()
    {
        (await api.Client.PostAsync("/ajax/eula", null)).EnsureSuccessStatusCode();
        var accepted = api.Db(db => db.Settings.Single(s => s.Name == "EulaAccepted").DateTimeValue);
        (await api.Client.PostAsync("/ajax/eula", null)).EnsureSuccessStatusCode();

        Assert.NotNull(accepted);
        Assert.Equal(accepted, api.Db(db => db.Settings.Single(s => s.Name == "EulaAccepted").DateTimeValue));
    }
}
