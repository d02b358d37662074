/*
 * Maps product endpoints under /ajax/product. The generic get, delete, post, put and patch
 * handlers handle single items, while the list and count queries each use a
 * ProductListSpecification built from the incoming request.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.SearchSpecifications;
using Ardalis.Specification;
using Microsoft.AspNetCore.Mvc;
using SystemTextJsonPatch;

namespace Velvimex.Licensing.Api.RouterClasses;

public class ProductRouter : RouterBase
{
    public ProductRouter() : base("/ajax/product")
    {
    }

    public override void AddRoutes(WebApplication app)
    {
        app.MapGet(RouteTemplate, ListAsync);
        app.MapGet($"{RouteTemplate}/count", GetCountAsync);

        // Item routes wrap the id in parentheses, e.g. /ajax/product/(5), so a plain
        // /ajax/product/5 does not match them.
        var itemRoute = $"{RouteTemplate}/({{id}})";
        app.MapGet(itemRoute, GetAsync<Product>);
        app.MapDelete(itemRoute, DeleteAsync<Product>);
        app.MapPost(RouteTemplate, PostAsync<Product>);
        app.MapPut(itemRoute, PutAsync<Product>);

        app.MapMethods(itemRoute, [HttpMethod.Patch.ToString()], PatchAsync<Product>);
    }

    protected async Task<IResult> ListAsync(
        [FromServices] IReadRepositoryBase<Product> repository, HttpRequest request)
    {
        var specification = new ProductListSpecification(request);

        var list = await GetAllAsync<Product, ProductListItem>(repository, specification);

        return Results.Ok(list);
    }

    protected async Task<IResult> GetCountAsync([FromServices] IReadRepositoryBase<Product> repository, HttpRequest request)
    {
        // Built from the request the same way as in ListAsync.
        var specification = new ProductListSpecification(request);

        var results = await CountAsync<Product, ProductListItem>(repository, specification);

        return Results.Ok(results);
    }
}
