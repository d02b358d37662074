/*
 * Records EULA acceptance on POST to /ajax/eula by inserting one "EulaAccepted" settings row
 * stamped with the current UTC time, unless such a row exists, and answers 200 OK either way.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.Models.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Velvimex.Licensing.Api.RouterClasses;

public class EulaRouter : RouterBase
{
    public EulaRouter() : base("/ajax/eula")
    {
    }
    
    public override void AddRoutes(WebApplication app)
    {
        app.MapPost(RouteTemplate, PostAsync);
    }

    protected virtual async Task<IResult> PostAsync([FromServices] ApiDbContext dbContext)
    {
        // SingleOrDefaultAsync throws if more than one row carries this name.
        var eula = await dbContext.Settings.Where(s => s.Name == "EulaAccepted").SingleOrDefaultAsync();
        // Repeat posts keep the first acceptance time untouched.
        if (eula is not null) return Results.Ok();
        await dbContext.Settings.AddAsync(new Settings()
        {
            Name = "EulaAccepted",
            DateTimeValue = DateTime.UtcNow
        });
        await dbContext.SaveChangesAsync();

        return Results.Ok();
    }
}
