// Stand-in for Ardalis.Specification.EntityFrameworkCore, which no registry here serves: the
// repository over an EF DbContext. Specifications run through the core package's evaluators; the
// members the program does not call are not supported.
using Microsoft.EntityFrameworkCore;

namespace Ardalis.Specification.EntityFrameworkCore;

public class RepositoryBase<T>(DbContext dbContext) : IRepositoryBase<T> where T : class
{
    /// <summary>
    /// Only the Where, Order and Pagination evaluators run here, so a specification's includes and
    /// search terms are ignored, unlike the library, whose evaluator applies them.
    /// </summary>
    private IQueryable<T> Query(ISpecification<T> specification, bool criteriaOnly = false)
    {
        var query = WhereEvaluator.Instance.GetQuery(dbContext.Set<T>().AsQueryable(), specification);
        return criteriaOnly ? query : PaginationEvaluator.Instance.GetQuery(OrderEvaluator.Instance.GetQuery(query, specification), specification);
    }

    public async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        dbContext.Add(entity);
        await dbContext.SaveChangesAsync(cancellationToken);
        return entity;
    }

    public Task<int> UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        dbContext.Update(entity);
        return dbContext.SaveChangesAsync(cancellationToken);
    }

    public Task<int> DeleteRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default)
    {
        dbContext.RemoveRange(entities);
        return dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<T?> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default) where TId : notnull =>
        await dbContext.Set<T>().FindAsync([id], cancellationToken);

    public Task<List<TResult>> ListAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default) =>
        Query(specification).Select(specification.Selector!).ToListAsync(cancellationToken);

    public Task<int> CountAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        Query(specification, criteriaOnly: true).CountAsync(cancellationToken);

    /// <summary>
    /// Every member from here down throws NotSupportedException, while the library's repository
    /// carries out each of them.
    /// </summary>
    public Task<IEnumerable<T>> AddRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<int> UpdateRangeAsync(IEnumerable<T> entities, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<int> DeleteAsync(T entity, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<int> DeleteRangeAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<T?> FirstOrDefaultAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<TResult?> FirstOrDefaultAsync<TResult>(ISpecification<T, TResult> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<T?> SingleOrDefaultAsync(ISingleResultSpecification<T> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<TResult?> SingleOrDefaultAsync<TResult>(ISingleResultSpecification<T, TResult> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<List<T>> ListAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<List<T>> ListAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<int> CountAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> AnyAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<bool> AnyAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<T> AsAsyncEnumerable(ISpecification<T> specification) => throw new NotSupportedException();
}
