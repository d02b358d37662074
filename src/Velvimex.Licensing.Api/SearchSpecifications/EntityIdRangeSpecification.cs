/*
 * Selects the entities whose Id appears in the given list and returns them unchanged. A null list
 * throws at construction, and an empty list matches nothing.
 */
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Ardalis.Specification;

namespace Velvimex.Licensing.Api.SearchSpecifications
{
    public class EntityIdRangeSpecification<T> : Specification<T, T>
        where T : BaseEntity
    {
        public EntityIdRangeSpecification(IEnumerable<int> list)
        {
            if (list == null) throw new ArgumentNullException(nameof(list));

            Query.Where(e => list.Contains(e.Id));

            Query.Select(e => e);
        }
    }
}
