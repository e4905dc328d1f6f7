using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldeNex.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Renders the page body alone with no surrounding markup; every page and the not-found
            // message use it.
            builder.AddContent(0, Body);
        }
    }
}
