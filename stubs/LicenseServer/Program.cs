// Stand-in for the licence server, which can't be had here: it refuses every request, always, so no
// licence is ever applied to the back end.
var app = WebApplication.Create(args);
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return Task.CompletedTask;
});
app.Run();
