/*
 * Builds the query behind the license list. Paging comes from the base specification. Then org-id
 * restricts rows to one organization, $search matches text across the product, its features, its
 * components and the organization name, and $sort picks one of four orderings. Each row becomes a
 * list item with product and organization names plus the created and expiry values.
 */
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Ardalis.Specification;
using Microsoft.AspNetCore.Http;

namespace Velvimex.Licensing.Api.SearchSpecifications;

public class LicenseSpecification : EntitySpecification<License, LicenseListItem>
{
    public LicenseSpecification(HttpRequest request) : base(request)
    {
        if (request.Query.TryGetValue("org-id", out var filterOrgId) && !string.IsNullOrWhiteSpace(filterOrgId))
        {
            // A non-numeric org-id makes int.Parse throw. A blank one is skipped, and no
            // organization filter is added.
            var organizationId = int.Parse(filterOrgId.ToString());
            Query.Where(l => l.OrganizationId == organizationId);
        }

        if (request.Query.TryGetValue("$search", out var search) && !string.IsNullOrWhiteSpace(search))
        {
            // This condition is added alongside the organization filter, so both must hold. The
            // IsLicense check applies only when a search term is given, so an unsearched list
            // keeps rows whatever the product's IsLicense value.
            Query.Where(l => l.Product.IsLicense &&
                (
                l.Product.Name.Contains(search.ToString()) ||
                l.Product.Description.Contains(search.ToString()) ||
                l.Organization.Name.Contains(search.ToString()) ||
                l.Product.Features.Any(f => f.Name.Contains(search.ToString())) ||
                l.Product.Components.Any(comp => comp.Name.Contains(search.ToString()) ||
                comp.Description.Contains(search.ToString()) ||
                comp.Features.Any(f => f.Name.Contains(search.ToString())))
                ));
        }

        // Apply $sort query parameter
        if (request.Query.TryGetValue("$sort", out var sortByValue))
        {
            // For example, $sort=Expires&$sort-direction=DESC orders by Expires descending,
            // because the key is lowercased and the direction is compared case-insensitively.
            // Unknown keys add no ordering.
            var isDescending = request.Query.TryGetValue("$sort-direction", out var sortDirection) && string.Compare(sortDirection, "desc", true) == 0;

            switch (sortByValue.First().ToLower())
            {
                case "created":
                    if (!isDescending)
                    {
                        Query.OrderBy(l => l.Created);
                    }
                    else
                    {
                        Query.OrderByDescending(l => l.Created);
                    }
                    break;

                case "expires":
                    if (!isDescending)
                    {
                        Query.OrderBy(l => l.Expires);
                    }
                    else
                    {
                        Query.OrderByDescending(l => l.Expires);
                    }
                    break;

                case "organization":
                    if (!isDescending)
                    {
                        Query.OrderBy(l => l.Organization.Name);
                    }
                    else
                    {
                        Query.OrderByDescending(l => l.Organization.Name);
                    }
                    break;

                case "product":
                    if (!isDescending)
                    {
                        Query.OrderBy(l => l.Product.Name);
                    }
                    else
                    {
                        Query.OrderByDescending(l => l.Product.Name);
                    }
                    break;
            }
        }

        // The second field is the product's Id, so each item identifies both the license and its
        // product.
        Query.Select(e => new LicenseListItem(
          e.Id,
          e.Product.Id,
          e.Product.Name,
          e.OrganizationId,
          e.Organization.Name,
          e.Created,
          e.Expires));
    }
}
