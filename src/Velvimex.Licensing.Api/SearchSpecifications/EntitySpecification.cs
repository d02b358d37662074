/*
 * Base specification that turns the $count and $skip query parameters into Take and Skip paging
 * for derived list searches. A null request adds no paging.
 */
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Ardalis.Specification;
using Microsoft.AspNetCore.Http;


namespace Velvimex.Licensing.Api.SearchSpecifications
{
    public class EntitySpecification<T, TReturn> : Specification<T, TReturn>
        where T : BaseEntity
    {
        public EntitySpecification(HttpRequest request)
        {
            if (request == null)
            {
                return;
            }

            //extract query parameters from the request
            if (request.Query.TryGetValue("$count", out var count))
            {
                // Both values must be integers, or int.Parse throws. Repeated values are joined by
                // ToString, so "5,10" also throws.
                var numOfItems = int.Parse(count.ToString());
                Query.Take(numOfItems);
            }

            if (request.Query.TryGetValue("$skip", out var skip))
            {
                var numToSkip = int.Parse(skip.ToString());
                Query.Skip(numToSkip);
            }
        }
    }
}
