/*
 * Builds the app's root Blazor router by hand from render-tree calls. The router scans this
 * assembly for routable components. For a matched route it renders the page inside MainLayout and
 * then moves focus to the page's first h1. For an unmatched address it renders an alert paragraph
 * inside the same layout.
 */
using SeldeNex.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace SeldeNex
{
    public class Main : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers 3 to 8 here and 9 to 12 below are unique across the whole
            // component, not just within each fragment, so the diff algorithm can match each call
            // to the same frame on every render.
            RenderFragment<RouteData> found = routeData => content =>
            {
                content.OpenComponent<RouteView>(3);
                content.AddComponentParameter(4, nameof(RouteView.RouteData), routeData);
                content.AddComponentParameter(5, nameof(RouteView.DefaultLayout), typeof(MainLayout));
                content.CloseComponent();
                // After navigation, focus moves to the first element matching the "h1" selector,
                // which is useful for screen readers.
                content.OpenComponent<FocusOnNavigate>(6);
                content.AddComponentParameter(7, nameof(FocusOnNavigate.RouteData), routeData);
                content.AddComponentParameter(8, nameof(FocusOnNavigate.Selector), "h1");
                content.CloseComponent();
            };

            RenderFragment notFound = content =>
            {
                // The fragment is built each time the not-found content renders and is passed to
                // the layout as ChildContent.
                RenderFragment message = inner => inner.AddMarkupContent(12, "<p role=\"alert\">Sorry, there's nothing at this address.</p>");

                content.OpenComponent<LayoutView>(9);
                content.AddComponentParameter(10, nameof(LayoutView.Layout), typeof(MainLayout));
                content.AddAttribute(11, nameof(LayoutView.ChildContent), message);
                content.CloseComponent();
            };

            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Main).Assembly);
            builder.AddAttribute(2, nameof(Router.Found), found);
            // Sequence 13 comes after the fragments' 3 to 12, which keeps the numbers rising in
            // source order.
            builder.AddAttribute(13, nameof(Router.NotFound), notFound);
            builder.CloseComponent();
        }
    }
}
