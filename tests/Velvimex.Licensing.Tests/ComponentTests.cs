/*
 * Exercises the component endpoints over HTTP and checks the results in the returned JSON and
 * directly in the database. Most tests post their own copy of Tree and work on that new root, so
 * none depends on another's data. The list test tags its rows with a fresh GUID for the same
 * reason. The last test calls the conversion operators directly.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Velvimex.Licensing.Api.Data.StoredProcedureResults;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities.FeatureEntity;

namespace Velvimex.Licensing.Tests;

[Collection("api")]
public class ComponentTests(ApiFixture api)
{
    /// <summary>
    /// The featureType numbers follow FeatureType's order: 1 Version, 2 Integer, 3 Float, 4 String,
    /// 5 DateTime. Root has Version and Users; module B has Ratio, Device and sub-module B.1 with
    /// the Expires date; C is empty.
    /// </summary>
    private const string Tree = """
        {"name":"Root","description":"root","features":[{"name":"Version","featureType":1,"version":"2.0.0.0"},{"name":"Users","featureType":2,"integerValue":5}],
         "modules":[{"name":"B","description":"b","features":[{"name":"Ratio","featureType":3,"doubleValue":1.5},{"name":"Device","featureType":4,"stringValue":"Pi"}],
                     "modules":[{"name":"B.1","features":[{"name":"Expires","featureType":5,"dateTimeValue":"2030-01-02T03:04:05"}],"modules":[]}]},
                    {"name":"C","features":[],"modules":[]}]}
        """;

    /// <summary>
    /// Reads the name of each object in order, so the asserts check ordering as well as content.
    /// </summary>
    private static string[] Names(JsonNode array) => array.AsArray().Select(n => (string)n["name"]).ToArray();

    [Fact]
    public async Task Create_StoresTheTreeWithTypedFeatures()
    {
        var id = await api.PostJsonAsync("/ajax/component", Tree);

        var root = api.Db(db => db.Components.Include(c => c.Features).Include(c => c.Components).Single(c => c.Id == id));
        Assert.Equal(["B", "C"], root.Components.Select(c => c.Name).Order());
        // The casts check that each feature came back as the subclass of its featureType, with its
        // value.
        Assert.Equal(5, ((IntegerFeature)root.Features.Single(f => f.Name == "Users")).IntegerValue);
        Assert.Equal("2.0.0.0", ((VersionFeature)root.Features.Single(f => f.Name == "Version")).Version);
    }

    [Fact]
    public async Task GetTree_NestsModulesInIdOrderAndFeaturesInNameOrder()
    {
        var id = await api.PostJsonAsync("/ajax/component", Tree);

        var root = await api.GetAsync($"/ajax/component/{id}");
        // Users comes before Version although they were posted the other way round, so index 0 is
        // Users, with integerValue 5.
        Assert.Equal(["Users", "Version"], Names(root["features"]));
        Assert.Equal(5, (int)root["features"][0]["integerValue"]);
        Assert.Equal(["B", "C"], Names(root["modules"]));
        var b = root["modules"][0];
        // In B, Device sorts before Ratio, so the string value is at index 0 and the double at
        // index 1.
        Assert.Equal(["Device", "Ratio"], Names(b["features"]));
        Assert.Equal("Pi", (string)b["features"][0]["stringValue"]);
        Assert.Equal(1.5, (double)b["features"][1]["doubleValue"]);
        Assert.Equal("2030-01-02T03:04:05", (string)b["modules"][0]["features"][0]["dateTimeValue"]);
        Assert.Null(root["organizationId"]);

        // A module asked for by its own id is the root of what comes back.
        var orgId = await api.PostJsonAsync("/ajax/organization", """{"name":"Tree Org","contacts":{"contactList":[]}}""");
        // Passing org-id adds that organization's name and id to the returned root.
        var module = await api.GetAsync($"/ajax/component/{(int)b["id"]}?org-id={orgId}");
        Assert.Equal("B", (string)module["name"]);
        Assert.Equal(["B.1"], Names(module["modules"]));
        Assert.Equal("Tree Org", (string)module["organizationName"]);
        Assert.Equal(orgId, (int)module["organizationId"]);
    }

    [Fact]
    public async Task ListAndCount_FindTopLevelNonLicenseComponents()
    {
        var marker = Guid.NewGuid().ToString("N");
        await api.PostJsonAsync("/ajax/component", $$"""{"name":"Alpha","features":[{"name":"F{{marker}}","featureType":4,"stringValue":"s"}],"modules":[]}""");
        await api.PostJsonAsync("/ajax/component", $$"""{"name":"Zulu","modules":[{"name":"M{{marker}}","features":[],"modules":[]}],"features":[]}""");
        // Alpha matches through a feature name and Zulu through a module name. Licensed also
        // matches but is a licence, and the M modules are not top-level, so none of these may be
        // listed.
        await api.PostJsonAsync("/ajax/component", $$"""{"name":"Licensed","isLicense":true,"modules":[{"name":"M{{marker}}","features":[],"modules":[]}],"features":[]}""");

        // Searching in upper case checks that the match ignores case; the descending product sort
        // puts Zulu before Alpha.
        var list = await api.GetAsync($"/ajax/component?$search={marker.ToUpperInvariant()}&$sort=product&$sort-direction=desc");
        Assert.Equal(["Zulu", "Alpha"], list.AsArray().Select(n => (string)n["productName"]));
        // Ascending order gives Alpha, Zulu; $skip=1 with $count=1 takes Zulu alone.
        var page = await api.GetAsync($"/ajax/component?$search={marker}&$sort=product&$count=1&$skip=1");
        Assert.Equal(["Zulu"], page.AsArray().Select(n => (string)n["productName"]));
        // The count ignores $count and reports both matches, 2.
        Assert.Equal(2, (int)await api.GetAsync($"/ajax/component/count?$search={marker.ToUpperInvariant()}&$count=1"));
    }

    [Fact]
    public async Task Patch_ChangesTheTreeAtEveryPath()
    {
        var id = await api.PostJsonAsync("/ajax/component", Tree);
        var url = $"/ajax/component/{id}";

        // Paths follow the tree as GET returns it: features/0 is Users and features/1 is Version,
        // by name order, and modules/0 is B. Adding a description to B.1, which had none, sets it
        // like a replace.
        await api.PatchAsync(url, """
            [{"op":"replace","path":"/name","value":"Root 2"},{"op":"replace","path":"/description","value":"d2"},
             {"op":"replace","path":"/modules/0/name","value":"B2"},{"op":"add","path":"/modules/0/modules/0/description","value":"deep"},
             {"op":"replace","path":"/features/0/integerValue","value":7},{"op":"replace","path":"/features/1/version","value":"3.0"},
             {"op":"replace","path":"/features/0/name","value":"Seats"},{"op":"replace","path":"/modules/0/features/1/doubleValue","value":2.25},
             {"op":"replace","path":"/modules/0/features/0/stringValue","value":"Pi5"},
             {"op":"replace","path":"/modules/0/modules/0/features/0/dateTimeValue","value":"2031-05-06T07:08:09Z"}]
            """);
        var root = await api.GetAsync(url);
        Assert.Equal(("Root 2", "d2", "B2"), ((string)root["name"], (string)root["description"], (string)root["modules"][0]["name"]));
        Assert.Equal("deep", (string)root["modules"][0]["modules"][0]["description"]);
        Assert.Equal(("Seats", 7, "3.0"), ((string)root["features"][0]["name"], (int)root["features"][0]["integerValue"], (string)root["features"][1]["version"]));
        Assert.Equal(("Pi5", 2.25), ((string)root["modules"][0]["features"][0]["stringValue"], (double)root["modules"][0]["features"][1]["doubleValue"]));
        Assert.Equal("2031-05-06T07:08:09", (string)root["modules"][0]["modules"][0]["features"][0]["dateTimeValue"]);

        // A module index past the end adds to the component the walk stopped at; names replaced
        // before the adds in one document are kept. A date in an added module is stored as UTC,
        // whatever the server's time zone.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // The server runs in this process, and clearing the cache makes .NET on Linux read its
        // local zone from TZ again. Tokyo is nine hours ahead, so a conversion to local time would
        // give 12:04:05, and the unchanged 03:04:05 checked below shows none took place.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // featureType may come as the name "String" and integerValue as the text "9". Removing
            // /modules/0/features/1 drops Ratio, which sorted after Device, and removing
            // /modules/1 drops C.
            await api.PatchAsync(url, """
                [{"op":"replace","path":"/name","value":"Root 3"},{"op":"replace","path":"/features/0/featureType","value":"String"},
                 {"op":"replace","path":"/modules/0/name","value":"B3"},
                 {"op":"add","path":"/features/-","value":{"name":"Alpha","featureType":2,"integerValue":"9"}},
                 {"op":"add","path":"/modules/0/modules/1","value":{"name":"B.2","features":[{"name":"F","featureType":3,"doubleValue":1.25},
                  {"name":"G","featureType":5,"dateTimeValue":"2032-01-02T03:04:05Z"}],"modules":[]}},
                 {"op":"remove","path":"/modules/0/features/1"},{"op":"remove","path":"/modules/1"}]
                """);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
        root = await api.GetAsync(url);
        // Alpha joins and sorts first, so Seats moves to index 1, where its type is now String.
        Assert.Equal(["Alpha", "Seats", "Version"], Names(root["features"]));
        Assert.Equal((int)FeatureType.String, (int)root["features"][1]["featureType"]);
        Assert.Equal(9, (int)root["features"][0]["integerValue"]);
        Assert.Equal("Root 3", (string)root["name"]);
        Assert.Equal(["B3"], Names(root["modules"]));
        Assert.Equal(["Device"], Names(root["modules"][0]["features"]));
        Assert.Equal(["B.1", "B.2"], Names(root["modules"][0]["modules"]));
        Assert.Equal(1.25, (double)root["modules"][0]["modules"][1]["features"][0]["doubleValue"]);
        Assert.Equal("2032-01-02T03:04:05", (string)root["modules"][0]["modules"][1]["features"][1]["dateTimeValue"]);

        // A module index past the end removes nothing, nor does a feature under it; a removed
        // module leaves the list, so the next /modules/0 names the module after it, and rows
        // tracked by an earlier add are not saved.
        await api.PatchAsync(url, """
            [{"op":"remove","path":"/features/0"},{"op":"add","path":"/features/-","value":{"name":"Beta","featureType":4,"stringValue":"b"}},
             {"op":"remove","path":"/modules/0/modules/5"},{"op":"remove","path":"/modules/0/modules/5/features/0"},
             {"op":"remove","path":"/modules/0/modules/0"},{"op":"remove","path":"/modules/0/modules/0"}]
            """);
        // Alpha sat at features/0, so the first remove drops it before Beta is added. Both removes
        // at index 5 find nothing. The two removes at /modules/0/modules/0 drop B.1 and then B.2,
        // which had moved up to index 0.
        root = await api.GetAsync(url);
        Assert.Equal(["Beta", "Seats", "Version"], Names(root["features"]));
        Assert.Equal(["B3"], Names(root["modules"]));
        Assert.Equal(["Device"], Names(root["modules"][0]["features"]));
        Assert.Empty(root["modules"][0]["modules"].AsArray());
    }

    [Fact]
    public async Task Delete_RemovesTheWholeSubtree()
    {
        var id = await api.PostJsonAsync("/ajax/component", Tree);
        // The ids are the root and its direct modules; the check below also counts rows whose
        // parent is one of them, which takes in B.1.
        var ids = (await api.GetAsync($"/ajax/component/{id}"))["modules"].AsArray().Select(m => (int)m["id"]).Append(id).ToList();

        (await api.Client.DeleteAsync($"/ajax/component/{id}")).EnsureSuccessStatusCode();

        Assert.Equal(0, api.Db(db => db.Components.Count(c => ids.Contains(c.Id) || ids.Contains(c.ComponentId.Value))));
        Assert.Equal(0, api.Db(db => db.Features.Count(f => ids.Contains(f.ComponentId))));
    }

    [Fact]
    public void FeatureConversions_PickTheSubtypeOfTheFeatureType()
    {
        // One input carries a value for every kind, so each cast shows which value the FeatureType
        // picks: Float takes 2.5, Integer 3, Version "1.0".
        var input = new FeatureInput("F", FeatureType.Float, "1.0", 3, 2.5, "s", new DateTime(2030, 1, 1));
        Assert.Equal(2.5, Assert.IsType<FloatFeature>((Feature)input).DoubleValue);
        Assert.Equal(2.5, Assert.IsType<FloatFeatureValue>((FeatureValue)input).DoubleValue);
        Assert.Equal(3, Assert.IsType<IntegerFeatureValue>((FeatureValue)(input with { FeatureType = FeatureType.Integer })).IntegerValue);
        Assert.Equal("1.0", Assert.IsType<VersionFeatureValue>((FeatureValue)(input with { FeatureType = FeatureType.Version })).Version);
        // Link has no subclass: the entity cast gives a plain Feature that keeps Type Link, and
        // the value cast gives null.
        var plain = (Feature)(input with { FeatureType = FeatureType.Link });
        Assert.Equal((typeof(Feature), FeatureType.Link), (plain.GetType(), plain.Type));
        Assert.Null((FeatureValue)(input with { FeatureType = FeatureType.Link }));

        var row = new GetComponentsResult { Id = 4, FeatureId = 9, FeatureName = "V", FeatureType = FeatureType.Version };
        Assert.Equal("1.0.0.0", Assert.IsType<VersionFeatureOutput>((FeatureOutput)row).Version);
        Assert.Equal(4, ((FeatureOutput)row).ComponentId);
        Assert.IsType<FeatureOutput>((FeatureOutput)new GetComponentsResult { Id = 4 });
    }
}
