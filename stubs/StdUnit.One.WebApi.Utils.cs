// Stand-in for the maker's StdUnit.One web utilities, which are not to be had here: serves the
// files embedded in an assembly (under its "wwwroot" folder) through the static file middleware.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace StdUnit.One.WebApi.Utils;

public static class StaticFilesExtensions
{
    public static IApplicationBuilder ServeStaticFilesFromAssembly(this IApplicationBuilder app, string pathPrefix, Assembly assembly)
        => app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = pathPrefix,
            FileProvider = new EmbeddedFileProvider(assembly, assembly.GetName().Name + ".wwwroot"),
        });
}
