/*
 * Serves a tree of components, each with typed features and nested child components called
 * modules, over minimal API endpoints for search, count, read, create, delete and JSON Patch
 * editing. PatchAsync loads the whole subtree with FindComponent and walks each operation's path
 * to a target node with FindComponentByPath. It then changes tracked Entity Framework entities,
 * building new subtrees through AddComponents and AddFeatures and detaching removed ones with
 * DetachComponent, and saves at the end, except that a feature-type change saves on the spot.
 * Reads go the other way: GetComponentTreeAsync turns the flat rows of a stored procedure into a
 * nested ComponentOutput, which GetComponentByIdAsync may stamp with an organization. Patch paths
 * address features and modules by their position in the loaded lists, so the ordering
 * FindComponent applies decides what each index means.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.Models.Entities.FeatureEntity;
using Velvimex.Licensing.Api.Data.StoredProcedureResults;
using Velvimex.Licensing.Api.SearchSpecifications;
using Velvimex.Licensing.Api.LicenseInfo;
using Ardalis.Specification;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SystemTextJsonPatch;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using SystemTextJsonPatch.Operations;
using Npgsql;

namespace Velvimex.Licensing.Api.RouterClasses;

/// <summary>
/// Registers its endpoints in AddRoutes; RouteTemplate and CountAsync come from the base class.
/// </summary>
public class ComponentRouter : RouterBase
{
    /// <summary>
    /// Only whether LicenseData is set is read, and that feeds LicenseApplied on every output node
    /// of a tree request.
    /// </summary>
    private readonly IOptions<LicenseConfiguration> licenseConfiguration;

    /// <summary>
    /// The string handed to the base constructor is this router's route prefix.
    /// </summary>
    public ComponentRouter([FromServices] IOptions<LicenseConfiguration> licenseConfiguration) : base("/ajax/component")
    {
        this.licenseConfiguration = licenseConfiguration;
    }

    public override void AddRoutes(WebApplication app)
    {
        app.MapGet(RouteTemplate, SearchAsync);
        app.MapGet($"{RouteTemplate}/count", GetCountAsync);
        // The doubled braces escape interpolation and leave a literal {id} route parameter, which
        // binds to the int id argument of the handlers mapped on it.
        var getWithIdUrl = $"{RouteTemplate}/{{id}}";
        app.MapGet(getWithIdUrl, GetComponentByIdAsync);
        app.MapDelete(getWithIdUrl, DeleteAsync);
        app.MapPost(RouteTemplate, PostAsync<ComponentInput>);
        // PATCH shares the id route with GET and DELETE; the HTTP method alone picks the handler.
        app.MapMethods(getWithIdUrl, [HttpMethod.Patch.ToString()], PatchAsync);
    }

    private async Task<IResult> DeleteAsync([FromRoute] int id, [FromServices] ApiDbContext context)
    {
        context.Database.ExecuteSqlRaw("EXEC DeleteComponent @p0", id);
        return Results.Ok();
    }

    /// <summary>
    /// Casts the body to an entity with the explicit conversion, stores it through the generic
    /// repository and answers with the entity's Id as it stands after AddAsync.
    /// </summary>
    protected virtual async Task<IResult> PostAsync<T>([FromBody] ComponentInput componentInput, [FromServices] IRepositoryBase<Component> repository)
    {
        var component = (Component)componentInput;
        await repository.AddAsync(component);
        return Results.Ok(component.Id);
    }

    /// <summary>
    /// Walks alternating "modules" and index segments down from component, consuming them from the
    /// caller's queue so the caller can read what is left. For /modules/1/modules/0/name the queue
    /// [modules, 1, modules, 0, name] leads to child 1, then to its child 0, which is returned with
    /// [name] still queued.
    /// </summary>
    private Component FindComponentByPath(Component component, Queue<string> pathSegmentsQueue)
    {
        // An empty queue means the path named this node itself, as when the parent path of a
        // remove is empty.
        if (!pathSegmentsQueue.Any())
        {
            return component;
        }
        // This discarded segment is the modules keyword; its text is not checked.
        pathSegmentsQueue.Dequeue();
        // int.Parse throws FormatException on a non-numeric segment such as the JSON Patch append
        // marker -, so an added module must name its position as a number.
        var childComponentIndex = int.Parse(pathSegmentsQueue.Dequeue());
        // The index is a position in the loaded child list, which is ordered by Id, not a database
        // key; an index past the end yields null, and the current component is returned only where
        // the path ends at that index, where a module is added.
        var childComponent = component.Components.Skip(childComponentIndex).FirstOrDefault();

        // Recursion goes on only when another modules segment follows; any other next segment,
        // such as name or features, stops here and stays queued for the caller.
        if (childComponent != null && pathSegmentsQueue.TryPeek(out var nextPathSegment) && nextPathSegment == "modules")
        {
            return FindComponentByPath(childComponent, pathSegmentsQueue);
        }
        else
        {
            // A null here leaves the caller's target null; of the operations below, only the
            // feature remove checks for that.
            return childComponent ?? (pathSegmentsQueue.Any() ? null : component);
        }
    }

    /// <summary>
    /// Applies the operations one by one to a tracked entity tree and saves what they accumulated
    /// once at the end. Each operation sees the effects of earlier ones on the in-memory lists, so
    /// an inserted feature or a removed module changes what later indexes in the same document
    /// refer to.
    /// </summary>
    protected virtual async Task<IResult> PatchAsync([FromRoute] int id, [FromBody] JsonPatchDocument jsonPatchDocument, [FromServices] ApiDbContext dbContext, [FromServices] IHttpContextAccessor httpContextAccessor)
    {
        // An unknown id throws here, before any operation runs.
        var componentRoot = FindComponent(id, dbContext);
        foreach (var operation in jsonPatchDocument.Operations)
        {
            // Empty entries are dropped, so /features/0/name gives [features, 0, name] with no
            // leading blank segment.
            var pathAsArray = operation.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var pathSegmentsQueue = new Queue<string>(pathAsArray);
            // Every operation restarts from the root, because the walk below replaces this
            // variable with the target node.
            var component = componentRoot; 

            // Paths starting with anything else, such as /name or /features/2/stringValue, address
            // the root itself and keep all their segments queued.
            if (pathAsArray[0] == "modules")
            {
                 component = FindComponentByPath(component, pathSegmentsQueue);
            }
                  
            var lastPathAsString = pathAsArray[^1];

            // An add of a scalar field is handled as a replace, so add /features/1/integerValue
            // with 5 sets the existing feature's value instead of creating anything.
            if (operation.Op == "add")
            {
                if (lastPathAsString == "doubleValue" || lastPathAsString == "integerValue" || lastPathAsString == "version" || lastPathAsString == "stringValue" || lastPathAsString == "dateTimeValue" || lastPathAsString == "description")
                {
                    operation.Op = "replace";
                }
            }

            switch (operation.Op)
            {
                case "replace":
                {
                    // After the walk, the queue starts at a field of the target node: name,
                    // description, or features followed by an index and a field name.
                    var discriminatorString = pathSegmentsQueue.Dequeue();
                    switch (discriminatorString)
                    {
                        case "name":
                        {
                            var e = dbContext.Entry(component);
                            component.Name = operation.Value?.ToString();
                            // Marking the entry Modified makes SaveChanges write all of its
                            // columns, not only Name.
                            e.State = EntityState.Modified;
                            e.CurrentValues.SetValues(component);
                            break;
                        }
                        case "description":
                        {
                            // Same pattern as name; an add of /description also lands here through
                            // the rewrite above.
                            var e = dbContext.Entry(component);
                            component.Description = operation.Value?.ToString();
                            e.State = EntityState.Modified;
                            e.CurrentValues.SetValues(component);
                            break;
                        }
                        case "features":
                        {
                            // The index counts positions in Features as loaded, ordered by name:
                            // with features Alpha, Beta and Gamma, index 1 is Beta whatever their
                            // ids are.
                            var index = int.Parse(pathSegmentsQueue.Dequeue());
                            var fieldName = pathSegmentsQueue.Dequeue();
                            switch (fieldName)
                            {
                                case "name":
                                {
                                    // First throws when the index is past the end, which fails the
                                    // request before the final save.
                                    var targetFeature = component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    targetFeature.Name = operation.Value?.ToString();
                                    // The state check keeps a feature added earlier in this
                                    // document in the Added state; turning it into Modified would
                                    // make EF update a row that was never inserted.
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "version":
                                {
                                    // The cast requires the feature at that index to already be a
                                    // VersionFeature and throws InvalidCastException otherwise, so
                                    // a type change must come before the value change in the
                                    // document.
                                    var targetFeature = (VersionFeature)component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    targetFeature.Version = operation.Value?.ToString();
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "integerValue":
                                {
                                    var targetFeature = (IntegerFeature)component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    // int.Parse works on the value's text form with the current
                                    // culture, so only whole numbers pass; a null value throws
                                    // ArgumentNullException.
                                    targetFeature.IntegerValue = int.Parse(operation.Value?.ToString());
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "doubleValue":
                                {
                                    var targetFeature = (FloatFeature)component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    // A value that arrives as a decimal is converted directly;
                                    // anything else is parsed as text with the invariant culture,
                                    // so 2.5 reads as two and a half even under a culture that
                                    // writes a decimal comma.
                                    targetFeature.DoubleValue = operation.Value is decimal d ? (double)d : double.Parse(operation.Value?.ToString(), CultureInfo.InvariantCulture);
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "stringValue":
                                {
                                    var targetFeature = (StringFeature)component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    targetFeature.StringValue = operation.Value?.ToString();
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "dateTimeValue":
                                {
                                    var targetFeature = (DateTimeFeature)component.Features.Skip(index).First();
                                    var e = dbContext.Entry(targetFeature);
                                    // Text without an offset parses with Unspecified kind, which
                                    // ToUniversalTime treats as the server's local time before
                                    // converting to UTC.
                                    targetFeature.DateTimeValue = DateTime.Parse(operation.Value?.ToString(), CultureInfo.InvariantCulture).ToUniversalTime();
                                    if (e.State == EntityState.Detached || e.State == EntityState.Unchanged)
                                    {
                                        e.State = EntityState.Modified;
                                    }
                                    e.CurrentValues.SetValues(targetFeature);
                                    break;
                                }
                                case "featureType":
                                {
                                    // The component must be tracked so the feature removal and
                                    // reinsertion below are recorded against it; Update keeps a
                                    // name or description replaced earlier in the document modified.
                                    dbContext.Update(component);

                                    // The old feature leaves the list and is marked Deleted, so
                                    // its row goes and the replacement gets a new key instead of
                                    // an existing row changing its subclass.
                                    var oldTargetFeature = component.Features.Skip(index).First();
                                    component.Features.Remove(oldTargetFeature);
                                    var oldFeatureEntry = dbContext.Entry(oldTargetFeature);
                                    oldFeatureEntry.State = EntityState.Deleted;

                                    // Enum.Parse takes the member name, case-sensitive, or its
                                    // numeric text; an unrecognised name throws ArgumentException.
                                    var featureType = Enum.Parse<FeatureType>(operation.Value?.ToString());
                                    switch (featureType)
                                    {
                                        case FeatureType.Version:
                                        {
                                            // The replacement keeps the name and owning component,
                                            // but its value field starts at its default until a
                                            // later replace sets it.
                                            oldTargetFeature = new VersionFeature
                                            {
                                                ComponentId = oldTargetFeature.ComponentId,
                                                Name = oldTargetFeature.Name,
                                                Type = featureType
                                            };
                                            break;
                                        }
                                        case FeatureType.Integer:
                                        {
                                            oldTargetFeature = new IntegerFeature
                                            {
                                                ComponentId = oldTargetFeature.ComponentId,
                                                Name = oldTargetFeature.Name,
                                                Type = featureType
                                            };
                                            break;
                                        }
                                        case FeatureType.Float:
                                        {
                                            oldTargetFeature = new FloatFeature
                                            {
                                                ComponentId = oldTargetFeature.ComponentId,
                                                Name = oldTargetFeature.Name,
                                                Type = featureType
                                            };
                                            break;
                                        }
                                        case FeatureType.String:
                                        {
                                            oldTargetFeature = new StringFeature
                                            {
                                                ComponentId = oldTargetFeature.ComponentId,
                                                Name = oldTargetFeature.Name,
                                                Type = featureType
                                            };
                                            break;
                                        }
                                        case FeatureType.DateTime:
                                        {
                                            oldTargetFeature = new DateTimeFeature
                                            {
                                                ComponentId = oldTargetFeature.ComponentId,
                                                Name = oldTargetFeature.Name,
                                                Type = featureType
                                            };
                                            break;
                                        }
                                    }
 
                                    var newFeatureEntry = dbContext.Entry(oldTargetFeature);

                                    oldTargetFeature.Type = featureType;
                                    // Inserting at the same index keeps later paths in the
                                    // document pointing at this position, which now holds the new
                                    // subclass.
                                    component.Features.Insert(index, oldTargetFeature);
                                    
                                    newFeatureEntry.CurrentValues.SetValues(oldTargetFeature);
                                    newFeatureEntry.State = EntityState.Added;
                                    // This flushes the delete and insert together with every
                                    // change queued by earlier operations; they stay saved even if
                                    // a later operation in the document throws.
                                    await dbContext.SaveChangesAsync();
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
                case "add":
                {
                    var entityName = pathAsArray[^1];

                    if (entityName is "version" or "integerValue" or "doubleValue" or "stringValue" or "dateTimeValue" or "description")
                    {
                        break;
                    }

                    // With no segment left, the path ended at a module position and the value is a
                    // whole new module; "features" means a new feature on the resolved node.
                    var discriminatorString = pathSegmentsQueue.Any() ? pathSegmentsQueue.Dequeue() : null;

                    // The value's text form is parsed as JSON; name is required and modules is
                    // optional.
                    var valueAsJson = JsonSerializer.Deserialize<JsonElement>(operation.Value?.ToString());
                    var name = valueAsJson.GetProperty("name").GetString();
                    var modules = valueAsJson.TryGetProperty("modules", out var modulesElement) ? modulesElement.EnumerateArray() : default;

                    switch (discriminatorString)
                    {
                        // For /modules/3 on a root with three modules the walk returned the root,
                        // so the new module becomes its fourth child.
                        case null:
                        {
                            var description = valueAsJson.TryGetProperty("description", out var descriptionElement) ? descriptionElement.GetString() : string.Empty;
                            var newComponent = new Component
                            {
                                Name = name,
                                Components = new List<Component>(),
                                Description = description
                            };
                            dbContext.Update(component);
                            // Nested modules are built first and linked only through navigation
                            // lists, so no database ids are needed before saving.
                            AddComponents(newComponent, dbContext, modules);
                            component.Components.Add(newComponent);
                            AddFeatures(newComponent, dbContext, valueAsJson.TryGetProperty("features", out var featuresElement) ? featuresElement.EnumerateArray() : default);
                            // EF inserts the new module and its descendants on save and fills
                            // their parent keys from the navigations.
                            dbContext.Entry(newComponent).State = EntityState.Added;
                            break;
                        }
                        case "features":
                        {
                            // Here featureType must be a JSON number matching the enum, and each
                            // value field must be a JSON string, because GetString throws on
                            // numbers: integerValue "7" works while 7 throws.
                            var featureType = (FeatureType) valueAsJson.GetProperty("featureType").GetInt32();
                            Feature entityToAdd;
                            switch (featureType)
                            {
                                case FeatureType.Version:
                                {
                                    var version = valueAsJson.GetProperty("version").GetString();
                                    entityToAdd = new VersionFeature
                                    {
                                        Name = name,
                                        Version = version
                                    };
                                    break;
                                }
                                case FeatureType.Integer:
                                {
                                    var integerValue = int.Parse(valueAsJson.GetProperty("integerValue").GetString());
                                    entityToAdd = new IntegerFeature
                                    {
                                        Name = name,
                                        IntegerValue = integerValue
                                    };
                                    break;
                                }
                                case FeatureType.Float:
                                {
                                    var floatValue = double.Parse(valueAsJson.GetProperty("doubleValue").GetString(), CultureInfo.InvariantCulture);
                                    entityToAdd = new FloatFeature
                                    {
                                        Name = name,
                                        DoubleValue = floatValue
                                    };
                                    break;
                                }
                                case FeatureType.String:
                                {
                                    var stringValue = valueAsJson.GetProperty("stringValue").GetString();
                                    entityToAdd = new StringFeature
                                    {
                                        Name = name,
                                        StringValue = stringValue
                                    };
                                    break;
                                }
                                case FeatureType.DateTime:
                                {
                                    var dateTimeValue = DateTime.Parse(valueAsJson.GetProperty("dateTimeValue").GetString(), CultureInfo.InvariantCulture).ToUniversalTime();
                                    entityToAdd = new DateTimeFeature
                                    {
                                        Name = name,
                                        DateTimeValue = dateTimeValue
                                    };
                                    break;
                                }
                                default:
                                    // continue applies to the loop over operations, so an unknown
                                    // featureType drops the whole operation and nothing is added.
                                    continue;
                            }

                            dbContext.Update(component);
                            // Any index in the path is ignored and the feature is appended, so
                            // /features/0 also adds at the end.
                            component.Features.Add(entityToAdd);
                            dbContext.Entry(entityToAdd).State = EntityState.Added;
                            break;
                        }
                    }
                    break;
                }
                case "remove":
                {
                    var discriminatorString = pathSegmentsQueue.Any() ? pathSegmentsQueue.Dequeue() : null;
                    switch (discriminatorString)
                    {
                        case "features":
                        {
                            var index = int.Parse(pathSegmentsQueue.Dequeue());
                            // Only a path ending at the index removes the feature; a remove aimed
                            // at one of its fields, such as /features/0/name, does nothing.
                            if (!pathSegmentsQueue.Any())
                            {
                                // FirstOrDefault turns an index past the end into a no-op; the
                                // feature leaves the list at once, so later indexes in this
                                // document count without it.
                                var targetFeature = component?.Features.Skip(index).FirstOrDefault();
                                if (targetFeature != null)
                                {
                                    component.Features.Remove(targetFeature);
                                    dbContext.Remove(targetFeature);
                                }
                            }
                            break;
                        }
                        case null:
                        {
                            // The path without its last index names the parent. An index past the
                            // end leaves the walk at the parent itself, which is not its own module,
                            // so nothing is deleted; a removed module leaves the list, so later
                            // indexes in the document count without it.
                            var parentComponent = FindComponentByPath(componentRoot, new Queue<string>(pathAsArray[..^2]));
                            if (parentComponent.Components.Remove(component))
                            {
                                // The stored procedure runs at once, outside the pending
                                // SaveChanges batch, which then leaves out the deleted rows that
                                // an earlier operation of the document tracks.
                                dbContext.Database.ExecuteSqlRaw("EXEC DeleteComponent @p0", component.Id);
                                DetachComponent(component, dbContext);
                            }
                            break;
                        }
                    }
                    break;
                }
            }
        }

        // A document with no operations touches the database only through the initial load.
        if (jsonPatchDocument.Operations.Any())
        {
            await dbContext.SaveChangesAsync();
        }

        return Results.Ok();
    }

    /// <summary>
    /// Builds the output tree from one flat result set, in which each row is a component and, when
    /// FeatureId is set, one of its features. Rows of one component must be adjacent, and a root
    /// row must come before its children, because the root's dictionary entry is replaced. Rows (1,
    /// root, f10), (1, root, f11), (2, parent 1, no feature), (3, parent 1, f20) give root 1 with
    /// features f10 and f11 and modules 2 and 3. With no row whose ParentId is null, the result is
    /// null.
    /// </summary>
    protected async Task<ComponentOutput> GetComponentTreeAsync([FromServices] ApiDbContext dbContext, [FromRoute] int id)
    {
        var hasLicense = licenseConfiguration.Value.LicenseData is not null;

        // Only whether a "Certificate" setting exists matters; it controls CertificateUploaded on
        // every node.
        var certificateSetting = await dbContext.Settings.Where(s => s.Name == "Certificate").Select(s => new { s.Name }).SingleOrDefaultAsync();

        // The id is passed as a named Npgsql parameter, not formatted into the SQL text.
        var components = await dbContext.Set<GetComponentsResult>().FromSqlRaw("EXEC GetComponents @Id", new NpgsqlParameter("@Id", id)).ToListAsync();

        // Create a dictionary to map each component by its Id.
        var componentDictionary = new Dictionary<int, ComponentOutput>();

        ComponentOutput rootModule = null;

        foreach (var component in components)
        {
            // Create a new ComponentOutput and add it to the dictionary if it doesn't already exist.
            if (!componentDictionary.ContainsKey(component.Id))
            {
                // Every distinct id gets a node in this first pass, so a child row in the second
                // pass finds its parent wherever the parent's rows appear.
                componentDictionary[component.Id] = new ComponentOutput(component.Id, null, component.Name, OrganizationName: null, Features: new List<FeatureOutput>(), Modules: new List<ComponentOutput>(), Description: component.Description, IsLicense: component.IsLicense, LicenseApplied: hasLicense, CertificateUploaded: certificateSetting?.Name is not null);
            }
        }

        var previousComponentId = 0;

        // Loop through the components again to establish parent-child relationships.
        foreach (var component in components)
        {
            // A new run starts when the id changes, and a row without a feature always counts as
            // one. With features f10 and f11, component 1 yields two rows, and only the first
            // creates or attaches its node.
            var hasNewModule = component.Id != previousComponentId || component.FeatureId is null;
            
            if (component.ParentId is null)
            {
                if (hasNewModule)
                {
                    // The fresh root object replaces the first-pass entry, and features from the
                    // root's own rows then land on it.
                    rootModule = new ComponentOutput(Id: component.Id, OrganizationId: null, Name: component.Name, OrganizationName: null, Features: new List<FeatureOutput>(), Modules: new List<ComponentOutput>(), Description: component.Description, IsLicense: component.IsLicense, LicenseApplied: hasLicense, CertificateUploaded: certificateSetting?.Name is not null);
                    componentDictionary[component.Id] = rootModule;
                }
            }
            else
            {
                if (hasNewModule)
                {
                    var child = componentDictionary[component.Id];
                    child.ParentId = component.ParentId;
                    // The parent must be in the result set, or this lookup throws
                    // KeyNotFoundException.
                    componentDictionary[component.ParentId.Value].Modules.Add(child);
                }
            }

            if (component.FeatureId is not null)
            {
                // Feature
                componentDictionary[component.Id].Features.Add((FeatureOutput)component);
            }

            previousComponentId = component.Id;
        }

        return rootModule;
    }

   

    /// <summary>
    /// Answers 404 only when the tree has no root row. An org-id value must be an integer naming an
    /// existing organization, since int.Parse and Single throw otherwise.
    /// </summary>
    protected async Task<IResult> GetComponentByIdAsync([FromServices] ApiDbContext dbContext, [FromRoute] int id, HttpRequest request)
    {
        var component = await GetComponentTreeAsync(dbContext, id);
        if (component is null)
        {
            return Results.NotFound();
        }
        // Retrieve the "org-id" query parameter
        var orgId = request.Query["org-id"];
        Organization org = null;
        if (!string.IsNullOrWhiteSpace(orgId))
        {
            // Several org-id values arrive joined with commas, which int.Parse rejects.
            int orgIdValue = int.Parse(orgId);
             org = dbContext.Organizations.Single(o => o.Id == orgIdValue);
            // with copies the root record, so only the root carries the organization; nested
            // modules keep OrganizationId and OrganizationName null.
            component = component with { OrganizationId = org.Id, OrganizationName = org.Name};
        }

        return Results.Ok(component);
    }

    /// <summary>
    /// Loads one component with its features sorted by name and its direct modules sorted by id,
    /// then repeats the query for each module, so the full subtree is loaded depth-first with one
    /// query per component. The entities stay tracked by the context, which PatchAsync relies on
    /// when it sets entry states.
    /// </summary>
    private Component FindComponent(int id, ApiDbContext dbContext)
    {
        var component = dbContext.Components
            .Include(c => c.Features.OrderBy(f => f.Name))
            .Include(c => c.Components.OrderBy(c => c.Id))
            .SingleOrDefault(c => c.Id == id);

        if (component is null)
        {
            // A plain Exception instead of a result, so an unknown id ends the request with an
            // unhandled error.
            throw new Exception($"Component with id {id} not found.");
        }

        foreach (var childComponent in component.Components)
        {
            var childComponentComplete = FindComponent(childComponent.Id, dbContext);
            // The child takes its lists from its own fully loaded query, which carry the same name
            // and id ordering one level further down.
            childComponent.Features = childComponentComplete.Features;
            childComponent.Components = childComponentComplete.Components;
        }

        return component;
    }

    /// <summary>
    /// Stops tracking a module and everything under it, recursing through the features and child
    /// modules in its loaded lists.
    /// </summary>
    private void DetachComponent(Component component, ApiDbContext dbContext)
    {
        dbContext.Entry(component).State = EntityState.Detached;
        foreach (var feature in component.Features)
        {
            dbContext.Entry(feature).State = EntityState.Detached;
        }
        foreach (var childComponent in component.Components)
        {
            DetachComponent(childComponent, dbContext);
        }
    }

    /// <summary>
    /// Builds the nested modules of a new component from JSON, marking each Added and recursing
    /// into its own modules. Every item needs name, modules and features properties, because
    /// GetProperty throws KeyNotFoundException when one is missing; nested modules get no
    /// description.
    /// </summary>
    private void AddComponents(Component component, ApiDbContext dbContext, JsonElement.ArrayEnumerator enumerator)
    {
        while (enumerator.MoveNext())
        {
            var value = enumerator.Current;
            var name = value.GetProperty("name").GetString();
            var components = value.GetProperty("modules").EnumerateArray();
            var features = value.GetProperty("features").EnumerateArray();
            var newComponent = new Component
            {
                Name = name,
                Components = new List<Component>()
            };
            component.Components.Add(newComponent);
            dbContext.Entry(newComponent).State = EntityState.Added;
            AddFeatures(newComponent, dbContext, features);
            // An empty modules array stops the recursion.
            if (components.Any())
            {
                AddComponents(newComponent, dbContext, components);
            }
        }
    }

    /// <summary>
    /// Creates typed features from JSON items. Unlike the add features operation, value fields here
    /// are read as JSON numbers, so integerValue 7 works while "7" throws; featureType is the
    /// enum's integer value. A component with no feature list gets an empty one first.
    /// </summary>
    private void AddFeatures(Component component, ApiDbContext dbContext, JsonElement.ArrayEnumerator enumerator)
    {
        component.Features ??= new List<Feature>();
        while (enumerator.MoveNext())
        {
            var value = enumerator.Current;
            var featureName = value.GetProperty("name").GetString();
            var featureType = (FeatureType)value.GetProperty("featureType").GetInt32();
            Feature feature = null;
            switch (featureType)
            {
                case FeatureType.Version:
                {
                    var version = value.GetProperty("version").GetString();
                    feature = new VersionFeature
                    {
                        Name = featureName,
                        Version = version
                    };
                    break;
                }
                case FeatureType.Integer:
                {
                    var integerValue = value.GetProperty("integerValue").GetInt32();
                    feature = new IntegerFeature
                    {
                        Name = featureName,
                        IntegerValue = integerValue
                    };
                    break;
                }
                case FeatureType.Float:
                {
                    var floatValue = value.GetProperty("doubleValue").GetDouble();
                    feature = new FloatFeature
                    {
                        Name = featureName,
                        DoubleValue = floatValue
                    };
                    break;
                }
                case FeatureType.String:
                {
                    var stringValue = value.GetProperty("stringValue").GetString();
                    feature = new StringFeature
                    {
                        Name = featureName,
                        StringValue = stringValue
                    };
                    break;
                }
                case FeatureType.DateTime:
                {
                    // Stored as UTC, as the other patch paths store it.
                    var dateTimeValue = DateTime.Parse(value.GetProperty("dateTimeValue").GetString(), CultureInfo.InvariantCulture).ToUniversalTime();
                    feature = new DateTimeFeature
                    {
                        Name = featureName,
                        DateTimeValue = dateTimeValue
                    };
                    break;
                }
            }

            component.Features.Add(feature);
            dbContext.Entry(feature).State = EntityState.Added;
        }
    }

    /// <summary>
    /// Lists components matching the filters that ComponentSpecification builds from the request.
    /// </summary>
    public async Task<IResult> SearchAsync(HttpRequest request,
            [FromServices] IReadRepositoryBase<Component> repository,
            [FromServices] ApiDbContext dbContext)
    {
        var specification = new ComponentSpecification(request, dbContext);
        var components = await repository.ListAsync(specification);
        return Results.Ok(components);
    }

    /// <summary>
    /// Counts with a specification built the same way as the search, from the same request.
    /// </summary>
    protected async Task<IResult> GetCountAsync([FromServices] IReadRepositoryBase<Component> repository, HttpRequest request, [FromServices] ApiDbContext dbContext)
    {
        var specification = new ComponentSpecification(request, dbContext);
        var count = await base.CountAsync<Component, ComponentListItem>(repository, specification);
        return Results.Ok(count);
    }
}
