using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Landedex.Services;
using Landedex.Web;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    // Every class of this program that implements one of its interfaces, one per request.
    container.RegisterAssemblyTypes(typeof(Program).Assembly)
        .Where(t => !t.IsAbstract && t.GetInterfaces().Any(i => i.Namespace != null && i.Namespace.StartsWith("Landedex")))
        .Except<SourceControlProvider>()
        .AsImplementedInterfaces()
        .InstancePerLifetimeScope();

    // The source-control providers whose authorizations an account keeps, by key.
    foreach (var provider in new[] { "gitHub", "stash", "vso" })
    {
        container.RegisterType<SourceControlProvider>().WithParameter("provider", provider)
            .Keyed<ISourceControlProvider>(provider).InstancePerLifetimeScope();
    }
});

builder.Services.AddDbContext<LandedexDbContext>(options => options
    .UseLazyLoadingProxies()
    .UseSqlite(builder.Configuration.GetConnectionString("Default")));
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddControllersWithViews(options => options.Filters.Add<ExceptionStatusFilter>());
// Autofac answers for any IList<T>, so a list parameter would be taken for a service; actions
// bind such parameters from the body instead.
builder.Services.Configure<ApiBehaviorOptions>(options => options.DisableImplicitFromServicesParameters = true);

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        // API calls without a cookie get 401, not a redirect to a page.
        options.Events.OnRedirectToLogin = context => { context.Response.StatusCode = 401; return Task.CompletedTask; };
    });
builder.Services.AddAuthorization(options => options.AddPolicy("Cookie or Token", policy => policy
    .AddAuthenticationSchemes(CookieAuthenticationDefaults.AuthenticationScheme)
    .RequireAuthenticatedUser()));

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<LandedexDbContext>().Database.EnsureCreated();
}

app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}");
// The app's own page paths, such as /project/{account}/{slug}, are served by its one page.
app.MapFallbackToController("Index", "Home");

app.Run();

public partial class Program
{
}
