/*
 * Builds the query behind the component list: top-level components that are not licenses,
 * optionally narrowed by a free-text search and ordered by name, with paging from the base
 * specification. An org-id parameter loads that organization from the database context straight
 * away, and its id and name are copied into every projected item, so the organization does not
 * filter the rows.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Ardalis.Specification;
using Microsoft.AspNetCore.Http;
using System.Linq;

namespace Velvimex.Licensing.Api.SearchSpecifications;

public class ComponentSpecification : EntitySpecification<Component, ComponentListItem>
{
    private readonly ApiDbContext dbContext;
    public ComponentSpecification(HttpRequest request, ApiDbContext dbContext) : base(request)
    {
        //extract query parameters from the request
        if (request.Query.TryGetValue("$search", out var search) && !string.IsNullOrWhiteSpace(search))
        {
            // A component is kept if the search term appears in its name, description or a feature
            // name, or in any child component's name, description or feature names. Top-level
            // means ComponentId is null.
            Query.Where(c => c.IsLicense == false && c.ComponentId == null &&
            (
            c.Name.Contains(search.ToString()) ||
            c.Description.Contains(search.ToString()) ||
            c.Features.Any(f => f.Name.Contains(search.ToString())) ||
            c.Components.Any(comp => comp.Name.Contains(search.ToString()) ||
            comp.Description.Contains(search.ToString()) ||
            comp.Features.Any(f => f.Name.Contains(search.ToString())))
            ));
        }
        else
        {
            Query.Where(c => c.IsLicense == false && c.ComponentId == null);
        }

        // Apply $sort query parameter
        if (request.Query.TryGetValue("$sort", out var sortByValue))
        {
            // Only the first $sort value is read, and keys other than "product" add no ordering. A
            // direction other than "desc", compared case-insensitively, gives ascending order.
            var isDescending = request.Query.TryGetValue("$sort-direction", out var sortDirection) && string.Compare(sortDirection, "desc", true) == 0;

            switch (sortByValue.First().ToLower())
            {
                case "product":
                    if (!isDescending)
                    {
                        Query.OrderBy(p => p.Name);
                    }
                    else
                    {
                        Query.OrderByDescending(p => p.Name);
                    }
                    break;
            }
        }

        var orgIdString = request.Query["org-id"];

        Organization? organization = null;

        if (!string.IsNullOrWhiteSpace(orgIdString))
        {
            // A non-numeric org-id makes int.Parse throw, and Single throws if no organization has
            // that id, so the constructor fails instead of producing an empty list.
            var orgIdValue = int.Parse(orgIdString);
            organization = dbContext.Organizations.Single(o => o.Id == orgIdValue);
        }

        // Without an organization, each item carries 0 and null in the organization fields.
        Query.Select(e => new ComponentListItem(
            e.Id,
            e.Id,
            e.Name,
            organization != null ? organization.Id : 0,
            organization != null ? organization.Name : null));

        this.dbContext = dbContext;
    }


}
