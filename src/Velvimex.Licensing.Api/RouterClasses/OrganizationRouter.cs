/*
 * Maps the HTTP endpoints under /ajax/organization for listing, counting, reading, creating,
 * replacing, deleting and patching organizations, using generic handlers from RouterBase for most
 * of them. The patch handler is custom. It loads one tracked Organization through ApiDbContext and
 * splits each JSON Patch operation's path into segments. It then applies each change directly to
 * the entity or its owned Contacts graph, and saves once after all operations. The list and count
 * handlers each build an OrganizationListSpecification from the request.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.Models.Entities.Owned;
using Velvimex.Licensing.Api.Models.Enums;
using Velvimex.Licensing.Api.SearchSpecifications;
using Ardalis.Specification;
using Microsoft.AspNetCore.Mvc;
using SystemTextJsonPatch;
using System.Text.Json;

namespace Velvimex.Licensing.Api.RouterClasses;

/// <summary>
/// Fixes the route prefix to /ajax/organization; none of the endpoints exist until AddRoutes is
/// called on the application.
/// </summary>
public class OrganizationRouter : RouterBase
{
    public OrganizationRouter() : base("/ajax/organization")
    {
    }

    public override void AddRoutes(WebApplication app)
    {
        app.MapGet(RouteTemplate, GetAllAsync);
        app.MapGet($"{RouteTemplate}/count", GetCountAsync);

        // Item route with the id as a plain segment, e.g. /ajax/organization/5, shared by GET, PUT
        // and PATCH.
        var getRoute = $"{RouteTemplate}/{{id}}";
        app.MapGet(getRoute, GetOrganization);

        // Delete takes the ids as a JSON array in the body on the collection route, e.g. [3, 8],
        // rather than in the path; the declared 200 response is a plain-text int.
        app.MapDelete(RouteTemplate, DeleteAsync<Organization>)
            .Accepts<int[]>("application/json")
            .WithName("DeleteOrganization")
            .WithDescription("Delete one or several organizations with provided ids.")
            .Produces<int>(StatusCodes.Status200OK, "text/plain");
        app.MapPost(RouteTemplate, PostAsync<Organization>);
        app.MapPut(getRoute, PutAsync<Organization>);

        // The PATCH verb is registered through MapMethods by its name string.
        app.MapMethods(getRoute, [HttpMethod.Patch.ToString()], PatchAsync<Organization>);
    }

    protected virtual async Task<IResult> PatchAsync<T>([FromRoute] int id, [FromBody] JsonPatchDocument jsonPatchDocument, 
        [FromServices] IRepositoryBase<T> repository, [FromServices] ApiDbContext dbContext) where T : BaseEntity
    {
        // Loaded from the context so it is tracked, letting every later edit to it and its
        // contacts be written by the single save at the end.
        var org = dbContext.Set<Organization>().SingleOrDefault(o => o.Id == id);
        if (org is null)
        {
            return Results.NotFound();
        }

        foreach (var operation in jsonPatchDocument.Operations)
        {
            //replace //2 with /2
            operation.Path = operation.Path.Replace("//", "/");

            // Example: "/contacts//contactList" becomes "/contacts/contactList" and splits to
            // [contacts, contactList]; RemoveEmptyEntries drops the leading empty piece so index 0
            // is the first real segment.
            var splitPath = operation.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Segments are lowercased before matching, so /Name and /name both set the name; other
            // first segments change nothing.
            switch (splitPath[0].ToLower())
            {
                case "name":
                    // A null value clears the field; any other value is stored as its ToString
                    // text.
                    org.Name = operation.Value?.ToString();
                    dbContext.Update(org);
                    break;
                case "description":
                    org.Description = operation.Value?.ToString();
                    dbContext.Update(org);
                    break;
                case "contacts":
                    // Nested owned values are changed on the tracked org. Update keeps the graph
                    // tracked so new and removed contacts are detected on save, and keeps a name or
                    // description replaced earlier in the document modified.
                    dbContext.Update(org);

                    // A bare /contacts path has no second segment to index here.
                    switch (splitPath[1].ToLower())
                    {
                        case "websiteurl":
                            org.Contacts.WebSiteUrl = operation.Value?.ToString();
                            dbContext.Update(org);
                            break;
                        case "email":
                            org.Contacts.EMail = operation.Value?.ToString();
                            dbContext.Update(org);
                            break;
                        case "contactlist":
                            // The last segment decides between adding a social media entry and
                            // adding a contact, compared case-sensitively against socialMedias.
                            var contactsOperation = splitPath.Last();

                            switch (operation.Op)
                            {
                                case "add":
                                    var content = operation.Value?.ToString();
                                    // The value's string form is parsed as JSON; GetProperty below
                                    // throws if a named property is missing, and names must match
                                    // exactly, such as eMail.
                                    var add = JsonSerializer.Deserialize<JsonElement>(content!);
                                    if (contactsOperation == "socialMedias")
                                    {
                                        var name = add.GetProperty("name").GetString();
                                        var account = add.GetProperty("account").GetString();
                                        // Example: /contacts/contactList/3/socialMedias adds to
                                        // the contact with Id 3; Single throws when no contact has
                                        // that id.
                                        var contactId = int.Parse(splitPath[2]);

                                        var contact = org.Contacts.ContactList.Single(c => c.Id == contactId);

                                        contact.SocialMedias.Add(new SocialMedia() { Name = name!, Account = account! });
                                    }
                                    else
                                    {
                                        // Any other add path appends a new contact built from
                                        // title (an integer cast to TitleKind), eMail, phone,
                                        // position and name.
                                        org.Contacts.ContactList.Add(new Contact()
                                        {
                                            Title = (TitleKind)add.GetProperty("title").GetInt32(),
                                            EMail = add.GetProperty("eMail").GetString()!,
                                            Phone = add.GetProperty("phone").GetString(),
                                            Position = add.GetProperty("position").GetString(),
                                            Name = add.GetProperty("name").GetString()!,
                                        });
                                    }

                                    break;
                                case "replace":
                                    // A null replace value leaves everything unchanged.
                                    if (operation.Value is null)
                                        break;

                                    var lastElement = splitPath.Last().ToLower();

                                    var editedContactId = int.Parse(splitPath[2]);
                                    var editedContact = org.Contacts.ContactList.Single(c => c.Id == editedContactId);
                                    var entry = dbContext.Entry(editedContact);

                                    // Example: /contacts/contactList/3/socialMedias/7/name has six
                                    // segments, so it edits the name of social media 7 on contact
                                    // 3, and the break below ends the replace case.
                                    if(splitPath.Length > 4 && splitPath[3] == "socialMedias")
                                    {
                                        var mediaId = int.Parse(splitPath[4]);
                                        var media = editedContact.SocialMedias.Single(m => m.Id == mediaId);

                                        switch (lastElement)
                                        {
                                            case "name":
                                                media.Name = operation.Value?.ToString()!;
                                                break;
                                            case "account":
                                                media.Account = operation.Value?.ToString()!;
                                                break;
                                        }
                                        break;
                                    }

                                    // Example: /contacts/contactList/3/phone sets contact 3's
                                    // phone; an unrecognised last segment changes nothing.
                                    switch (lastElement)
                                    {
                                        case "title":
                                            // The value is converted to an int and cast to
                                            // TitleKind.
                                            editedContact.Title = (TitleKind)Convert.ToInt32(operation.Value);
                                            break;
                                        case "name":
                                            editedContact.Name = operation.Value?.ToString()!;
                                            break;
                                        case "phone":
                                            editedContact.Phone = operation.Value?.ToString();
                                            break;
                                        case "position":
                                            editedContact.Position = operation.Value?.ToString();
                                            break;
                                        case "email":
                                            editedContact.EMail = operation.Value?.ToString()!;
                                            break;
                                    }

                                    break;
                                case "remove":
                                    var targetContactId = int.Parse(splitPath[2]);
                                    var targetContact = org.Contacts.ContactList.Single(c => c.Id == targetContactId);

                                    // Example: /contacts/contactList/3/socialMedias/7 removes only
                                    // media 7 from the contact, while /contacts/contactList/3
                                    // marks the whole contact deleted in the context.
                                    if (splitPath.Length > 4 && splitPath[3] == "socialMedias")
                                    {
                                        var mediaId = int.Parse(splitPath[4]);
                                        var media = targetContact.SocialMedias.Single(m => m.Id == mediaId);
                                        targetContact.SocialMedias.Remove(media);
                                    }
                                    else
                                    {
                                        dbContext.Remove(targetContact);
                                    }
                                    break;
                            }

                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        // An empty document skips the save but still returns 200 with the loaded organization.
        if (jsonPatchDocument.Operations.Any())
            await dbContext.SaveChangesAsync();

        return Results.Ok(org);
    }

    protected async Task<IResult> GetAllAsync([FromServices] IReadRepositoryBase<Organization> repository, HttpRequest request)
    {
        // The specification is built from the current request.
        var specification = new OrganizationListSpecification(request);

        var list = await GetAllAsync<Organization, OrganizationListItem>(repository, specification);

        return Results.Ok(list);
    }

    protected async Task<IResult> GetCountAsync([FromServices] IReadRepositoryBase<Organization> repository, HttpRequest request)
    {
        var specification = new OrganizationListSpecification(request);

        // The specification is built from the request in the same way as in GetAllAsync.
        var results = await CountAsync<Organization, OrganizationListItem>(repository, specification);

        return Results.Ok(results);
    }

    protected async Task<IResult> GetOrganization([FromServices] IReadRepositoryBase<Organization> repository, [FromRoute] int id)
    {
        var organization = await GetAsync(id, repository);

        // Returns an anonymous object carrying only Id, Name, Description and Contacts instead of
        // the whole entity.
        return Results.Ok(new { organization.Id, organization.Name, organization.Description, organization.Contacts });
    }
}
