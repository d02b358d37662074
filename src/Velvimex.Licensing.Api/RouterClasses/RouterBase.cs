/*
 * Supplies generic CRUD handlers that concrete routers map under their route template. Each
 * handler gets its repository from dependency injection and saves at once. Post returns the new
 * id, and put takes the id from the route. Delete first lists what the ids find, then removes it
 * and reports the count. Patch loads the entity, applies the JSON Patch to it in memory and saves
 * the whole entity back.
 */
using Ardalis.Specification;
using Microsoft.AspNetCore.Mvc;
using SystemTextJsonPatch;
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.SearchSpecifications;

namespace Velvimex.Licensing.Api.RouterClasses;

/// <summary>
/// Base of the routers: the route they serve and the generic handlers they map.
/// </summary>
public abstract class RouterBase(string routeTemplate)
{
    public string RouteTemplate { get; protected set; } = routeTemplate;

    public abstract void AddRoutes(WebApplication app);

    protected async Task<T> GetAsync<T>([FromRoute] int id, [FromServices] IReadRepositoryBase<T> repository) where T : BaseEntity
    {
        return await repository.GetByIdAsync(id);
    }

    protected async Task<IResult> PostAsync<T>([FromBody] T entity, [FromServices] IRepositoryBase<T> repository) where T : BaseEntity
    {
        await repository.AddAsync(entity);
        return Results.Ok(entity.Id);
    }

    protected async Task<IResult> PutAsync<T>([FromRoute] int id, [FromBody] T entity, [FromServices] IRepositoryBase<T> repository) where T : BaseEntity
    {
        // The route id wins: a body with id 9 sent to /5 updates entity 5.
        entity.Id = id;
        await repository.UpdateAsync(entity);
        return Results.Ok();
    }

    protected async Task<IResult> DeleteAsync<T>([FromBody] int[] ids, [FromServices] IRepositoryBase<T> repository) where T : BaseEntity
    {
        // Only entities the specification finds are removed, and the count returned is theirs, not
        // the number of ids sent.
        var entities = await repository.ListAsync(new EntityIdRangeSpecification<T>(ids));
        await repository.DeleteRangeAsync(entities);
        return Results.Ok(entities.Count);
    }

    protected virtual async Task<IResult> PatchAsync<T>([FromRoute] int id, [FromBody] JsonPatchDocument jsonPatchDocument,
        [FromServices] IRepositoryBase<T> repository, [FromServices] ApiDbContext dbContext) where T : BaseEntity
    {
        var entity = await repository.GetByIdAsync(id);
        jsonPatchDocument.ApplyTo(entity);
        await repository.UpdateAsync(entity);
        // The patched entity is returned in full, not just its id.
        return Results.Ok(entity);
    }

    protected async Task<List<TReturn>> GetAllAsync<T, TReturn>(IReadRepositoryBase<T> repository, ISpecification<T, TReturn> specification) where T : BaseEntity
    {
        return await repository.ListAsync(specification);
    }

    protected async Task<int> CountAsync<T, TReturn>(IReadRepositoryBase<T> repository, ISpecification<T, TReturn> specification) where T : BaseEntity
    {
        return await repository.CountAsync(specification);
    }
}
