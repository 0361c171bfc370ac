/*
 * Registers this assembly's controllers with MVC and serves static files embedded in that same
 * assembly under the /mfe.stdunit.traces path. Both methods return the builder they receive, so
 * calls can be chained.
 */
using StdUnit.One.WebApi.Utils;
using MeldeRo.Traces.WebApi.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MeldeRo.Traces.WebApi;

public static class WebApiExtensions {
    public static IMvcBuilder AddTraceWebApi(this IMvcBuilder mvcBuilder) {
        mvcBuilder.AddApplicationPart(typeof(TraceInfoController).Assembly);
        return mvcBuilder;
    }

    public static IApplicationBuilder UseTraceMfeStatics(this IApplicationBuilder appBuilder) {
        appBuilder.ServeStaticFilesFromAssembly("/mfe.stdunit.traces", typeof(TraceInfoController).Assembly);
        return appBuilder;
    }
}
