/*
 * Builds a specification for listing organizations from the query string: an optional $search
 * filter, an order chosen by $sort and $sort-direction (by name ascending when $sort is absent),
 * and a projection of each match into an OrganizationListItem.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;

using Microsoft.AspNetCore.Http;

namespace Velvimex.Licensing.Api.SearchSpecifications
{
    public class OrganizationListSpecification: EntitySpecification<Organization, OrganizationListItem>
    {
        public OrganizationListSpecification(HttpRequest request): base(request)
        {
            // Filtering
            if (request.Query.TryGetValue("$search", out var search) && !string.IsNullOrWhiteSpace(search))
            {
                // An organization matches when the search text appears in its name or description,
                // in any contact's name, or in any contact's social media name or account.
                Query.Where(o => o.Name.Contains(search.ToString()) 
                    || o.Description.Contains(search.ToString()) 
                    || o.Contacts.ContactList.Any(c => c.Name.Contains(search.ToString())) 
                    || o.Contacts.ContactList.Any(c => c.SocialMedias.Any(sm => sm.Name.Contains(search.ToString()) || sm.Account.Contains(search.ToString()))));
            }

            // Sorting
            Expression<Func<Organization, object>> sortByName = o => o.Name;

            if (request.Query.TryGetValue("$sort", out var sortBy))
            {
                request.Query.TryGetValue("$sort-direction", out var sortDirection);

                // A missing direction never equals desc, so only a value like DESC or desc gives
                // descending order.
                var descending = string.Compare(sortDirection, "desc", ignoreCase: true) == 0;

                // Only the first $sort value is read, lowered so Name matches the case; any key
                // without a case adds no ordering.
                switch (sortBy.First().ToLower())
                {
                    case "name":      // Sort by Name
                        if (!descending) Query.OrderBy(sortByName);
                        else Query.OrderByDescending(sortByName);
                        break;
                }
            }
            else
            {
                Query.OrderBy(sortByName);
            }

            // Projection to OrganizationListItem
            Query.Select(e => new OrganizationListItem(e.Id, e.Name, e.Description, e.Contacts));
        }
    }
}
