/*
 * Renders a fixed page at the /LogPage route: a header with a title and a close button, followed
 * by a static table of keyword rows and their counts, all built by hand in BuildRenderTree. The
 * only interaction is the button, whose click runs Handle_Exit, which uses the injected
 * NavigationManager to leave for /stations.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SeldeNex.Pages
{
    [Route("/LogPage")]
    public class LogPage : ComponentBase
    {
        /// <summary>
        /// These constants are inserted verbatim by AddMarkupContent, so they must stay well-formed
        /// HTML, and their embedded line breaks and spaces become part of the rendered output.
        /// </summary>
        private const string HeaderTitleMarkup = "<h3 class=\"text-xl\">Обновление программы</h3>\r\n\r\n        ";

        private const string CloseIconMarkup =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\">" +
            "<path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>";

        private const string KeywordsTableMarkup =
            "<div class=\"m-2 p-4 bg-white dark:bg-gray-800 rounded-lg shadow\">" +
            "<div class=\"flex text-slate-500 border-b border-slate-200 dark:border-gray-600 border-dashed pb-3 mb-3\"><div>Keywords</div>\r\n            <div class=\"ml-auto\">Searched</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>Laravel 8</div>\r\n            <div class=\"ml-auto\">200</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>Eloquent</div>\r\n            <div class=\"ml-auto\">50</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>CKEditor Source Build</div>\r\n            <div class=\"ml-auto\">31</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>Midone Docs</div>\r\n            <div class=\"ml-auto\">405</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>Vue 3 Release Date</div>\r\n            <div class=\"ml-auto\">201</div></div>\r\n        " +
            "<div class=\"flex items-center mb-5\"><div>Install Vite Vue</div>\r\n            <div class=\"ml-auto\">42</div></div></div>";

        /// <summary>
        /// Sequence numbers are literals that rise in source order so the Blazor diff can match
        /// frames between renders; keep each tied to its call when editing, and give every
        /// OpenElement a matching CloseElement.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // page container
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-400");

            // header with title and close button
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex px-3 py-1 items-center");
            builder.AddMarkupContent(4, HeaderTitleMarkup);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex ml-auto");

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "inline-flex items-center justify-center w-10 h-10 border border-gray-300 dark:border-gray-600 rounded-lg bg-transparent hover:bg-gray-200 dark:hover:bg-gray-700 transition-colors duration-200");
            // Passing this as the receiver makes the component re-render after the click is
            // handled.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_Exit));
            builder.AddMarkupContent(10, CloseIconMarkup);
            // Closes the button, then the two enclosing divs in reverse order of opening, ending
            // the header before the table joins the page container.
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(11, "\r\n    \r\n\r\n    ");
            builder.AddMarkupContent(12, KeywordsTableMarkup);

            builder.CloseElement();
        }

        /// <summary>
        /// Set by dependency injection before the component renders, so Handle_Exit can use it
        /// directly.
        /// </summary>
        [Inject] private NavigationManager _NavigationManager { get; set; }
        private void Handle_Exit()
        {
            // forceLoad false navigates through the app's router instead of reloading the page
            // from the server.
            _NavigationManager.NavigateTo("/stations", false);
        }
    }
}
