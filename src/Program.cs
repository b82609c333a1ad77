/*
 * Sets up the web host with controllers and a SQLite-backed context read from the "Default"
 * connection string, creates the database schema before any request is served, then runs.
 */
using fileinfo.web.core.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

WebApplicationBuilder builder = WebApplication.CreateBuilder( args );

builder.Services.AddControllers();
builder.Services.AddDbContext<AppDbContext>( options => options.UseSqlite( builder.Configuration.GetConnectionString( "Default" ) ) );

WebApplication app = builder.Build();

using ( IServiceScope scope = app.Services.CreateScope() )
{
    // A scope is needed because AddDbContext registers the context as scoped; EnsureCreated builds
    // the tables from the model when the database does not exist yet.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();

public partial class Program { }
