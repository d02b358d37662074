/*
 * Builds a product list specification from the query string, filtering on name and description
 * text, ordering by the name in the current UI culture, and projecting each product to its id and
 * name.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;

using Microsoft.AspNetCore.Http;

namespace Velvimex.Licensing.Api.SearchSpecifications
{
    public class ProductListSpecification : EntitySpecification<Product, ProductListItem>
    {
        public ProductListSpecification(HttpRequest request) : base(request)
        {
            // Filtering
            if (request.Query.TryGetValue("$search", out var search) && !string.IsNullOrWhiteSpace(search))
            {
                // Every stored name and description string is searched whatever its language, so
                // text found only in one translation still matches.
                Query.Where(p => p.Names.Any(n => n.String.Contains(search.ToString())) || p.Descriptions.Any(n => n.String.Contains(search.ToString())));
            }

            // Sorting
            Expression<Func<Product, object>> sortByName = p => p.Names.Single(n => n.LanguageCountryCode == Thread.CurrentThread.CurrentUICulture.Name).String;
            
            if (request.Query.TryGetValue("$sort", out var sortBy))
            {
                request.Query.TryGetValue("$sort-direction", out var sortDirection);

                var descending = string.Compare(sortDirection, "desc", ignoreCase: true) == 0;

                // Only the first $sort value counts, and a key other than name leaves the order
                // unset.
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

            // Projection to ProductListItem
            Query.Select(e => new ProductListItem(e.Id, e.Name));
        }
    }
}
