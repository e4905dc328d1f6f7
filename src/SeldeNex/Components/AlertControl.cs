using Microsoft.AspNetCore.Components;

namespace SeldeNex.Components;

/// <summary>
/// Alert placeholder that Index renders and keeps a reference to; it shows nothing.
/// </summary>
public class AlertControl : ComponentBase
{
}
