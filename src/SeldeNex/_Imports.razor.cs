/*
 * Collects the namespace imports shared by the Razor components. The class itself holds no state,
 * and its Execute method is empty and does nothing.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using SeldeNex;
using SeldeNex.Shared;
using Microsoft.AspNetCore.Components.WebView.Maui;
using SeldeNex.Pages;

namespace SeldeNex
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
