// Stand-in for the MAUI BlazorWebView's host page (wwwroot/index.html) and its root component, because the
// web host serves the components instead: the page, and the Router with MainLayout, interactive on the server
// without prerendering (a prerender would already pair and redirect).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using ValviFen.Shared;

namespace ValviFen;

public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.AddMarkupContent(3, "<head><meta charset=\"utf-8\"><base href=\"/\"><title>ValviFen</title><link rel=\"stylesheet\" href=\"app.css\"></head>");
        builder.OpenElement(4, "body");
        builder.OpenComponent<Routes>(5);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Routes).Assembly);
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(0);
            found.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            found.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
