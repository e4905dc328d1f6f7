/*
 * Renders a single checkbox styled as a toggle, which always starts checked and has no bound
 * state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace SeldeNex.Components;

public class ToggleControl : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<input type=\"checkbox\" class=\"toggle\" checked=\"checked\">");
    }
}
