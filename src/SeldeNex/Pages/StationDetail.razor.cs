/*
 * Shows a live detail page for the weather module held in AppManager.SelectedMeteo: a dial with a
 * rotating hand, current readings, averaged wind, compass data and two charts, laid out as five
 * swipeable slides. OnInitialized subscribes to the meteo manager's state-change and
 * command-response events, and DisposeAsync removes both handlers. Each state change pushes a
 * chart point to a JavaScript module, reloads the averages from the manager's history dictionaries
 * and re-renders. The JS module is imported on the first render, so chart calls made before then
 * are skipped. User actions change the shared dial-type setting, put the module to sleep or wake
 * it (showing a busy overlay that the next command response clears), or toggle voice output.
 */
using SeldeNex.Components;
using SeldeNex.Extensions;
using SeldeNex.Models;
using SeldeNex.Models.Domains;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SeldeNex.Pages
{
    /// <summary>
    /// Served at /station_detail with no route parameters. The module to show comes entirely from
    /// AppManager.SelectedMeteo, and every reading rendered below tolerates it being null.
    /// </summary>
    [Route("/station_detail")]
    public class StationDetail : ComponentBase, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime _JsRuntime { get; set; }
        /// <summary>
        /// Supplies the selected module and, through MeteoManager, the settings, the history
        /// dictionaries, the events this page subscribes to, and the sleep, wake and voice
        /// commands.
        /// </summary>
        [Inject]
        private AppManager _AppManager { get; set; }
        [Inject]
        private NavigationManager _NavigationManager { get; set; }

        /// <summary>
        /// True when text-to-speech offers at least one Russian locale. It is set in
        /// OnParametersSetAsync and decides whether the voice button appears in the header.
        /// </summary>
        private bool _voiceIsVisible;
        /// <summary>
        /// Bound to the header power checkbox. Reading falls back to false when no module is
        /// selected. Writing is ignored when no module is selected; otherwise it sends a sleep or
        /// wake command through Handle_SleepChange, so assigning true does more than store a flag.
        /// </summary>
        private bool _isEnabled
        {
            get
            {
                return _AppManager.SelectedMeteo?.IsEnabled ?? false;
            }
            set
            {
                if (_AppManager.SelectedMeteo == null)
                    return;

                Handle_SleepChange(_AppManager.SelectedMeteo, value);
            }
        }

        /// <summary>
        /// Captured from the BusyContentControl rendered last in BuildRenderTree, so it is null
        /// until the first render completes. Handle_SleepChange and Handle_OnResponseCommand both
        /// call into it.
        /// </summary>
        BusyContentControl _busyContentControl;

        /// <summary>
        /// JavaScript module imported on the first render. It is null before that and after
        /// DisposeAsync, and every chart call checks it first.
        /// </summary>
        private IJSObjectReference _jsModule;

        /// <summary>
        /// Averages read from the manager's History and HistoryByNord entries for the selected id.
        /// When no entry exists for the id, they keep their previous values.
        /// </summary>
        private double _avgWindDirection;
        private double _avgWindSpeed;
        private double _avgWindDirectionByNord;

        /// <summary>
        /// _isShowCompass mirrors the module's IsCompass flag on each data change. The other two
        /// flags are the mutually exclusive toggles on slide 3 that choose which direction the dial
        /// hand follows.
        /// </summary>
        private bool _isShowCompass;
        private bool _showCompassDirection;
        private bool _showCompassDirectionByDevice;

        /// <summary>
        /// _currentSlide ranges from 0 to 4 across the five slides. _isSliding blocks a second
        /// slide change while NavigateToSlide is still awaiting.
        /// </summary>
        private int _currentSlide;
        /// <summary>
        /// Horizontal client coordinates of the touch start and end, compared in OnTouchEnd to
        /// detect a swipe.
        /// </summary>
        private double _touchStartX;
        private double _touchEndX;
        private bool _isSliding;

        /// <summary>
        /// Builds the page by hand with fixed sequence numbers. Blazor's diff matches elements by
        /// these numbers, so each number must stay tied to one source position. The pagination loop
        /// reuses the same numbers on every pass, which is how repeated content is written. A new
        /// element needs an unused number rather than a shift of the existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Snapshot of the selected module. It is null when nothing is selected, and each use
            // below guards against that with null-conditional access or an explicit check.
            var meteo = _AppManager.SelectedMeteo;
            // The settings object is used without a null check, so MeteoAppSettings must exist
            // whenever the page renders.
            var settings = _AppManager.MeteoManager.MeteoAppSettings;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] dark:text-slate-400 overflow-hidden");

            // Header
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex px-3 py-1 items-center justify-between");
            builder.OpenElement(4, "a");
            builder.AddAttribute(5, "href", "javascript:;");
            builder.AddAttribute(6, "class", "flex-none cursor-pointer hover:opacity-80 transition-opacity");
            // The back link runs handle_Back, which navigates to the station list.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, handle_Back));
            builder.AddMarkupContent(8, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"m12 19-7-7 7-7\"></path>\r\n                <path d=\"M19 12H5\"></path></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n        ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "flex justify-center items-center z-50");
            builder.OpenElement(12, "h3");
            builder.AddAttribute(13, "class", "text-xl text-orange-400 uppercase text-center flex-1 mr-2");
            builder.AddMarkupContent(14, "Метеомодуль ");
            // With no module selected the Id is null and AddContent writes nothing, so only the
            // title word remains.
            builder.AddContent(15, meteo?.Id);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "div");
            // The power toggle is interactive only when the protocol version is above 3 and a
            // module is selected. Otherwise a dimmed icon with a not-allowed cursor and no handler
            // is drawn in its place.
            if (_AppManager.MeteoManager.ProtocolVersion > 3 && meteo != null)
            {
                builder.OpenElement(18, "label");
                builder.AddAttribute(19, "class", "cursor-pointer");
                // Stops clicks on the label from bubbling to the enclosing header elements.
                builder.AddEventStopPropagationAttribute(20, "onclick", true);
                builder.OpenElement(21, "input");
                builder.AddAttribute(22, "type", "checkbox");
                builder.AddAttribute(23, "class", "sr-only");
                // Two-way binding written out by hand. The checked attribute shows _isEnabled, and
                // the binder converts the change event to a bool and assigns it to _isEnabled,
                // whose setter sends the sleep or wake command. SetUpdatesAttributeName tells the
                // renderer that this event updates checked, so the DOM state and the rendered
                // value stay in step.
                builder.AddAttribute(24, "checked", BindConverter.FormatValue(_isEnabled));
                builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, value => _isEnabled = value, _isEnabled));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(26, "\r\n                        \r\n                        ");
                builder.OpenElement(27, "svg");
                builder.AddAttribute(28, "xmlns", "http://www.w3.org/2000/svg");
                builder.AddAttribute(29, "width", "20");
                builder.AddAttribute(30, "height", "20");
                builder.AddAttribute(31, "viewBox", "0 0 24 24");
                builder.AddAttribute(32, "fill", "none");
                builder.AddAttribute(33, "stroke", "currentColor");
                builder.AddAttribute(34, "stroke-width", "2");
                builder.AddAttribute(35, "stroke-linecap", "round");
                builder.AddAttribute(36, "stroke-linejoin", "round");
                // The icon colour reads meteo.IsEnabled directly. Handle_SleepChange sets
                // IsEnabled before sending its command, so the colour turns green or red on the
                // next render without waiting for the module's reply.
                builder.AddAttribute(37, "class", "transition-colors duration-200 \r\n                        " + (meteo.IsEnabled ? "text-green-500" : "text-red-500"));
                builder.AddMarkupContent(38, "<path d=\"M18.36 6.64a9 9 0 1 1-12.73 0\"></path>\r\n                            <line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line>");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(39, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"20\" class=\"opacity-50 cursor-not-allowed\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\"><path d=\"M18.36 6.64a9 9 0 1 1-12.73 0\"></path>\r\n                        <line x1=\"12\" y1=\"2\" x2=\"12\" y2=\"12\"></line></svg>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // Rendered only when a Russian text-to-speech locale was found.
            if (_voiceIsVisible)
            {
                builder.OpenElement(40, "a");
                builder.AddAttribute(41, "href", "javascript:;");
                builder.AddAttribute(42, "class", "flex items-center px-2 py-1 rounded-lg hover:bg-gray-200 dark:hover:bg-gray-700 transition-colors duration-200 cursor-pointer");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_VoiceClick));
                builder.AddMarkupContent(44, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-podcast w-5 h-5 mr-1\"><path d=\"M16.85 18.58a9 9 0 1 0-9.7 0\"></path>\r\n                    <path d=\"M8 14a5 5 0 1 1 8 0\"></path>\r\n                    <circle cx=\"12\" cy=\"11\" r=\"1\"></circle>\r\n                    <path d=\"M13 17a1 1 0 1 0-2 0l.5 4.5a.5.5 0 1 0 1 0Z\"></path></svg>");
                // The label shows what a click will do: Выкл. when this module is the one being
                // voiced, Вкл. otherwise. With no selected module and no voiced module, both ids
                // are null and compare equal, so Выкл. appears.
                if (_AppManager.MeteoManager.VoiceMeteo?.Id == meteo?.Id)
                    builder.AddMarkupContent(45, "<small>Выкл.</small>");
                else
                    builder.AddMarkupContent(46, "<small>Вкл.</small>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n    \r\n    \r\n    ");

            // Body
            builder.OpenElement(48, "div");
            // Stacks the dial above the slides on small screens and sets them side by side on
            // large screens or through the mobile-landscape classes.
            builder.AddAttribute(49, "class", "flex flex-col lg:flex-row mobile-landscape-row flex-1 min-h-0 gap-1 relative");

            // Dial
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "flex flex-col lg:w-1/2 w-full h-1/2 lg:h-full mobile-landscape-half mobile-landscape-show lg:min-h-0 p-2 m-2");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "flex justify-center items-center flex-1 min-h-0");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "relative w-full h-full aspect-square mobile-landscape-compass z-0");
            builder.OpenElement(56, "img");
            // The clock face is the bottom layer; the compass overlay and the hand are absolutely
            // positioned over it at the same size.
            builder.AddAttribute(57, "src", _AppManager.GetClockSrc());
            builder.AddAttribute(58, "alt");
            builder.AddAttribute(59, "class", "absolute w-full h-full object-contain");
            builder.CloseElement();
            // The compass overlay is drawn at 40 percent opacity and rotated by the module's
            // CompassAzimuth, and only when the module reported IsCompass on the last data change.
            if (_isShowCompass)
            {
                builder.OpenElement(60, "img");
                builder.AddAttribute(61, "src", "./img/compass.png");
                builder.AddAttribute(62, "alt");
                builder.AddAttribute(63, "class", "absolute w-full h-full object-contain");
                builder.AddAttribute(64, "style", $"transform: rotate({meteo?.CompassAzimuth}deg); opacity: 0.4;");
                builder.CloseElement();
            }
            // The hand follows, in order of precedence: the direction relative to north, then the
            // direction relative to the device, then the raw WindDirection. The slide-3 toggles
            // clear each other, so at most one of the first two is set. With no module, the first
            // two cases rotate by 0.
            if (_showCompassDirection)
            {
                builder.OpenElement(65, "img");
                builder.AddAttribute(66, "src", "./img/dial-hand.png");
                builder.AddAttribute(67, "alt");
                builder.AddAttribute(68, "class", "absolute w-full h-full object-contain");
                builder.AddAttribute(69, "style", $"transform: rotate({meteo?.WindDirectionByNord ?? 0}deg);");
                builder.CloseElement();
            }
            else if (_showCompassDirectionByDevice)
            {
                builder.OpenElement(70, "img");
                builder.AddAttribute(71, "src", "./img/dial-hand.png");
                builder.AddAttribute(72, "alt");
                builder.AddAttribute(73, "class", "absolute w-full h-full object-contain");
                builder.AddAttribute(74, "style", $"transform: rotate({meteo?.WindDirectionByDevice ?? 0d}deg);");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(75, "img");
                builder.AddAttribute(76, "src", "./img/dial-hand.png");
                builder.AddAttribute(77, "alt");
                builder.AddAttribute(78, "class", "absolute w-full h-full object-contain");
                builder.AddAttribute(79, "style", $"transform: rotate({meteo?.WindDirection}deg);");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n            ");

            // Battery and humidity
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "flex justify-between mt-2 px-1 mx-1 mb-2 z-10");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "flex items-center");
            builder.AddMarkupContent(85, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-battery-full\"><rect width=\"16\" height=\"10\" x=\"2\" y=\"7\" rx=\"2\" ry=\"2\"></rect>\r\n                        <line x1=\"22\" x2=\"22\" y1=\"11\" y2=\"13\"></line>\r\n                        <line x1=\"6\" x2=\"6\" y1=\"11\" y2=\"13\"></line>\r\n                        <line x1=\"10\" x2=\"10\" y1=\"11\" y2=\"13\"></line>\r\n                        <line x1=\"14\" x2=\"14\" y1=\"11\" y2=\"13\"></line></svg>\r\n                    ");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "text-orange-500 mx-1 font-semibold");
            // A null battery percentage renders nothing before the percent sign.
            builder.AddContent(88, meteo?.Percentage);
            builder.CloseElement();
            builder.AddMarkupContent(89, "%\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                ");
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "flex items-center");
            builder.AddMarkupContent(93, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-droplets\"><path d=\"M7 16.3c2.2 0 4-1.83 4-4.05 0-1.16-.57-2.26-1.71-3.19S7.29 6.75 7 5.3c-.29 1.45-1.14 2.84-2.29 3.76S3 11.1 3 12.25c0 2.22 1.8 4.05 4 4.05z\"></path>\r\n                        <path d=\"M12.56 6.6A10.97 10.97 0 0 0 14 3.02c.5 2.5 2 4.9 4 6.5s3 3.5 3 5.5a6.98 6.98 0 0 1-11.91 4.97\"></path></svg>\r\n                    ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "text-orange-500 mx-1 font-semibold");
            builder.AddContent(96, meteo?.Humidity);
            builder.CloseElement();
            builder.AddMarkupContent(97, "%\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n            ");

            // Dial type
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "flex justify-between my-2 px-1 gap-2 z-10");
            builder.OpenElement(101, "button");
            // Each button passes its dial type index (0, 1 or 2) to Handle_ClockChange. The button
            // whose index equals the current CompassType gets the dark underline and text, and the
            // others are greyed.
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_ClockChange(0)));
            builder.AddAttribute(103, "class", "px-4 py-2 text-sm border-b-2 transition\r\n                   " + (settings.CompassType == 0 ? "border-black dark:border-white text-black dark:text-white" : "border-transparent text-gray-500"));
            builder.AddMarkupContent(104, "\r\n                    Минуты\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n\r\n                ");
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_ClockChange(1)));
            builder.AddAttribute(108, "class", "px-4 py-2 text-sm border-b-2 transition\r\n                   " + (settings.CompassType == 1 ? "border-black dark:border-white text-black dark:text-white" : "border-transparent text-gray-500"));
            builder.AddMarkupContent(109, "\r\n                    Часы\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n\r\n                ");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_ClockChange(2)));
            builder.AddAttribute(113, "class", "px-4 py-2 text-sm border-b-2 transition\r\n                   " + (settings.CompassType == 2 ? "border-black dark:border-white text-black dark:text-white" : "border-transparent text-gray-500"));
            builder.AddMarkupContent(114, "\r\n                    Градусы\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n\r\n        ");

            // Slides
            builder.OpenElement(116, "div");
            // Hidden overflow clips the slides that are shifted outside this half of the screen.
            builder.AddAttribute(117, "class", "relative flex flex-col lg:w-1/2 w-full h-1/2 lg:h-full mobile-landscape-half lg:min-h-0 overflow-hidden");
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "flex flex-1 min-h-0 transition-transform duration-300");
            // The slides sit side by side at full width, and slide n is brought into view by
            // shifting the strip n times 100 percent. For example, _currentSlide 2 gives
            // translateX(-200%), and the CSS transition animates the move.
            builder.AddAttribute(120, "style", $"transform: translateX(-{_currentSlide * 100}%)");
            builder.AddAttribute(121, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnTouchStart));
            // The touch handlers sit on the sliding strip, so a swipe anywhere over the slides
            // changes the page.
            builder.AddAttribute(122, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, OnTouchEnd));

            // Slide 1: current values
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "w-full flex-shrink-0 overflow-y-auto p-2");

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                    dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 pt-3 mb-2 p-2");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "flex items-center ml-1");
            builder.AddMarkupContent(129, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-thermometer w-6 h-6\"><path d=\"M14 4v10.54a4 4 0 1 1-4 0V4a2 2 0 0 1 4 0Z\"></path></svg>\r\n                            ");
            builder.OpenElement(130, "h3");
            builder.AddAttribute(131, "class", "text-orange-500 text-2xl font-bold ml-1");
            // The null-conditional makes the whole expression null when no module is selected, so
            // no text is rendered. N1 keeps one decimal, so 21.46 shows as 21.5.
            builder.AddContent(132, meteo?.Temperature.ToString("N1"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(133, "\r\n                        ");
            builder.AddMarkupContent(134, "<div class=\"ml-2 text-sm\">oC</div>\r\n                        ");
            builder.AddMarkupContent(135, "<div class=\"ml-1 mt-1 text-2xl text-left\">Температура</div>");
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n                    \r\n                    ");

            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                    dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 pt-3 mb-2 p-2");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "flex items-center ml-1");
            builder.AddMarkupContent(141, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-arrow-up-left-from-circle w-6 h-6\"><path d=\"M2 8V2h6\"></path>\r\n                                <path d=\"m2 2 10 10\"></path>\r\n                                <path d=\"M12 2A10 10 0 1 1 2 12\"></path></svg>");
            // The direction setting chooses the display. A value of 0 shows WindDirection as it
            // is, in degrees; any other value converts it with AngleToGoniometerDivision. The unit
            // label below applies the same test.
            if (settings.WindDirection == 0)
            {
                builder.OpenElement(142, "h3");
                builder.AddAttribute(143, "class", "text-orange-500 text-2xl font-bold ml-1");
                builder.AddContent(144, meteo?.WindDirection);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(145, "h3");
                builder.AddAttribute(146, "class", "text-orange-500 text-2xl font-bold ml-1");
                // The current direction is passed to the converter as it is, while the averaged
                // direction on slide 2 is cast to int first.
                builder.AddContent(147, meteo == null ? null : MeteoDataExtension.AngleToGoniometerDivision(meteo.WindDirection));
                builder.CloseElement();
            }
            builder.CloseElement();
            if (settings.WindDirection == 0)
                builder.AddMarkupContent(148, "<div class=\"ml-2 text-sm\">град.</div>");
            else
                builder.AddMarkupContent(149, "<div class=\"ml-2 text-sm\">дел.угл.</div>");
            builder.AddMarkupContent(150, "<div class=\"ml-1 mt-1 text-2xl text-left leading-6\">Направление ветра</div>");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\r\n                    \r\n                    ");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                    dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 pt-3 mb-2 p-2");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "flex items-center ml-1");
            builder.AddMarkupContent(156, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-wind w-6 h-6\"><path d=\"M17.7 7.7a2.5 2.5 0 1 1 1.8 4.3H2\"></path>\r\n                                <path d=\"M9.6 4.6A2 2 0 1 1 11 8H2\"></path>\r\n                                <path d=\"M12.6 19.4A2 2 0 1 0 14 16H2\"></path></svg>\r\n                            ");
            builder.OpenElement(157, "h3");
            builder.AddAttribute(158, "class", "text-orange-500 text-2xl font-bold ml-1");
            // Wind speed is shown in metres per second with one decimal.
            builder.AddContent(159, meteo?.WindSpeed.ToString("N1"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\r\n                        ");
            builder.AddMarkupContent(161, "<div class=\"ml-2 text-sm\">м/с</div>\r\n                        ");
            builder.AddMarkupContent(162, "<div class=\"ml-1 mt-1 text-2xl text-left leading-6\">Скорость ветра</div>");
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n                    \r\n                    ");

            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                    dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 pt-3 mb-2 p-2");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "flex items-center ml-1");
            builder.AddMarkupContent(168, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-gauge w-6 h-6\"><path d=\"m12 14 4-4\"></path>\r\n                                <path d=\"M3.34 19a10 10 0 1 1 17.32 0\"></path></svg>");
            // Pressure setting 0 shows the stored hPa value. Any other value shows the result of
            // GPAToMmRtSt. Both use one decimal, and the unit label below applies the same test.
            if (settings.Pressure == 0)
            {
                builder.OpenElement(169, "h3");
                builder.AddAttribute(170, "class", "text-orange-500 text-2xl font-bold ml-1");
                builder.AddContent(171, meteo?.Pressure.ToString("N1"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(172, "h3");
                builder.AddAttribute(173, "class", "text-orange-500 text-2xl font-bold ml-1");
                builder.AddContent(174, meteo == null ? null : MeteoDataExtension.GPAToMmRtSt(meteo.Pressure).ToString("N1"));
                builder.CloseElement();
            }
            builder.CloseElement();
            if (settings.Pressure == 0)
                builder.AddMarkupContent(175, "<div class=\"ml-2 text-sm\">Гектопаскаль (гПа, hPa)</div>");
            else
                builder.AddMarkupContent(176, "<div class=\"ml-2 text-sm\">мм рт.ст.</div>");
            builder.AddMarkupContent(177, "<div class=\"ml-1 mt-1 text-2xl text-left\">Давление</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n\r\n                \r\n                ");

            // Slide 2: averages
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "w-full flex-shrink-0 overflow-y-auto p-2");
            // Averaged values filled in by Handle_DataChange. They are 0 until the first data
            // change finds a history entry for the selected id.
            builder.AddMarkupContent(181, "<div class=\"text-orange-500 text-xl mb-2 text-center\">Метео среднее (5 мин.)</div>\r\n                    ");
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                        dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2");
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "flex items-center");
            builder.AddMarkupContent(186, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-arrow-up-left-from-circle w-6 h-6\"><path d=\"M2 8V2h6\"></path>\r\n                                <path d=\"m2 2 10 10\"></path>\r\n                                <path d=\"M12 2A10 10 0 1 1 2 12\"></path></svg>");
            if (settings.WindDirection == 0)
            {
                builder.OpenElement(187, "h3");
                builder.AddAttribute(188, "class", "text-orange-500 text-3xl font-bold ml-1");
                builder.AddAttribute(189, "style", "font-size: 2.5rem;");
                // N0 rounds to a whole number, so 44.7 shows as 45.
                builder.AddContent(190, _avgWindDirection.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                                ");
                builder.AddMarkupContent(192, "<div class=\"ml-2 text-sm mt-auto\">град.</div>");
            }
            else
            {
                builder.OpenElement(193, "h3");
                builder.AddAttribute(194, "class", "text-orange-500 text-3xl font-bold ml-1");
                builder.AddAttribute(195, "style", "font-size: 2.5rem;");
                // The cast truncates before conversion, so 359.8 becomes 359. The divisions view
                // can therefore start from a different whole angle than the rounded degrees view.
                builder.AddContent(196, MeteoDataExtension.AngleToGoniometerDivision((int)_avgWindDirection));
                builder.CloseElement();
                builder.AddMarkupContent(197, "\r\n                                ");
                builder.AddMarkupContent(198, "<div class=\"ml-2 text-sm mt-auto\">дел. угл.</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n                        ");
            builder.AddMarkupContent(200, "<div class=\"ml-1 mt-1 text-2xl text-left\">Направление</div>");
            builder.CloseElement();
            builder.AddMarkupContent(201, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                                                dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2 mt-2");
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "flex items-center");
            builder.AddMarkupContent(206, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-wind w-6 h-6\"><path d=\"M17.7 7.7a2.5 2.5 0 1 1 1.8 4.3H2\"></path>\r\n                                <path d=\"M9.6 4.6A2 2 0 1 1 11 8H2\"></path>\r\n                                <path d=\"M12.6 19.4A2 2 0 1 0 14 16H2\"></path></svg>\r\n                            ");
            builder.OpenElement(207, "h3");
            builder.AddAttribute(208, "class", "text-orange-500 text-3xl font-bold ml-1");
            builder.AddAttribute(209, "style", "font-size: 2.5rem;");
            // The average speed comes from the same GetVectorAverageData call as the average
            // direction.
            builder.AddContent(210, _avgWindSpeed.ToString("N1"));
            builder.CloseElement();
            builder.AddMarkupContent(211, "\r\n                            ");
            builder.AddMarkupContent(212, "<div class=\"ml-2 text-sm mt-auto\">м/с</div>");
            builder.CloseElement();
            builder.AddMarkupContent(213, "\r\n                        ");
            builder.AddMarkupContent(214, "<div class=\"ml-1 mt-1 text-2xl text-left\">Скорость ветра</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(215, "\r\n\r\n                \r\n                ");

            // Slide 3: compass
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "w-full flex-shrink-0 overflow-y-auto p-2");

            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                                                dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2 mt-2");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "flex items-center ml-1 w-full");
            builder.AddMarkupContent(222, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-compass-icon lucide-compass\"><path d=\"m16.24 7.76-1.804 5.411a2 2 0 0 1-1.265 1.265L7.76 16.24l1.804-5.411a2 2 0 0 1 1.265-1.265z\"></path>\r\n                                <circle cx=\"12\" cy=\"12\" r=\"10\"></circle></svg>\r\n                            ");
            builder.OpenElement(223, "h3");
            builder.AddAttribute(224, "class", "text-orange-500 text-2xl font-bold ml-1 flex w-full");
            builder.OpenElement(225, "div");
            // GetAngleBySettings applies the same unit setting as the other direction cards, and a
            // missing module shows 0.
            builder.AddContent(226, GetAngleBySettings(meteo?.CompassAzimuth ?? 0));
            builder.CloseElement();
            builder.AddMarkupContent(227, "\r\n                                <div class=\"ml-auto mr-2\"></div>");
            builder.CloseElement();
            builder.CloseElement();
            // These unit labels read the same WindDirection setting as GetAngleBySettings, so the
            // unit always matches the number shown.
            if (settings.WindDirection == 0)
                builder.AddMarkupContent(228, "<div class=\"ml-2 text-sm\">град.</div>");
            else
                builder.AddMarkupContent(229, "<div class=\"ml-2 text-sm\">дел. угл.</div>");
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "ml-1 mt-1 text-lg text-left");
            builder.AddMarkupContent(232, "\r\n                            Компас\r\n                            ");
            builder.OpenElement(233, "small");
            builder.AddAttribute(234, "class", "text-sm");
            builder.AddMarkupContent(235, "[калибровка: ");
            // Shows the module's raw CompassDecalibration value in brackets; it is empty when no
            // module is selected.
            builder.AddContent(236, meteo?.CompassDecalibration);
            builder.AddContent(237, "]");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(238, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(239, "div");
            builder.AddAttribute(240, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                                                dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2 mt-2");
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "flex items-center ml-1 w-full");
            builder.AddMarkupContent(243, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-arrow-up-left-from-circle w-6 h-6\"><path d=\"M2 8V2h6\"></path>\r\n                                <path d=\"m2 2 10 10\"></path>\r\n                                <path d=\"M12 2A10 10 0 1 1 2 12\"></path></svg>\r\n                            ");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "text-orange-500 text-2xl font-bold ml-1 flex w-full");
            builder.OpenElement(246, "div");
            builder.AddContent(247, GetAngleBySettings(meteo?.WindDirectionByNord ?? 0));
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n                                ");
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "ml-auto mr-2");
            builder.AddEventStopPropagationAttribute(251, "onclick", true);
            builder.OpenElement(252, "label");
            builder.AddAttribute(253, "class", "relative inline-flex items-center cursor-pointer");
            builder.OpenElement(254, "input");
            builder.AddAttribute(255, "type", "checkbox");
            builder.AddAttribute(256, "class", "sr-only peer");
            // Uses a plain checked attribute with a ChangeEventArgs handler rather than a binder,
            // because Handle_CompassDirectionClick must update both toggles. The callback targets
            // this component, which re-renders after the handler runs, so the partner switch also
            // turns off on screen.
            builder.AddAttribute(257, "checked", _showCompassDirection);
            builder.AddAttribute(258, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Handle_CompassDirectionClick));
            builder.CloseElement();
            builder.AddMarkupContent(259, "\r\n\r\n                                        <div class=\"w-11 h-6 bg-gray-200 dark:bg-gray-700 rounded-full\r\n                                                peer-checked:bg-green-600\r\n                                                transition-colors duration-200\r\n                                                relative\r\n                                                after:content-['']\r\n                                                after:absolute after:top-[2px] after:left-[2px]\r\n                                                after:h-5 after:w-5 after:bg-white after:rounded-full\r\n                                                after:transition-transform\r\n                                                peer-checked:after:translate-x-full\"></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (settings.WindDirection == 0)
                builder.AddMarkupContent(260, "<div class=\"ml-2 text-sm\">град.</div>");
            else
                builder.AddMarkupContent(261, "<div class=\"ml-2 text-sm\">дел. угл.</div>");
            builder.AddMarkupContent(262, "<div class=\"ml-1 mt-1 text-lg text-left leading-6\">Направление ветра отн. севера</div>");
            builder.CloseElement();
            builder.AddMarkupContent(263, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(264, "div");
            builder.AddAttribute(265, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                                                dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2 mt-2");
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "flex items-center ml-1 w-full");
            builder.AddMarkupContent(268, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-arrow-up-left-from-circle w-6 h-6\"><path d=\"M2 8V2h6\"></path>\r\n                                <path d=\"m2 2 10 10\"></path>\r\n                                <path d=\"M12 2A10 10 0 1 1 2 12\"></path></svg>\r\n                            ");
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "text-orange-500 text-2xl font-bold ml-1 flex w-full");
            builder.OpenElement(271, "div");
            // The direction relative to the device, formatted by the same unit setting. The
            // matching switch makes the dial hand follow this value.
            builder.AddContent(272, GetAngleBySettings(meteo?.WindDirectionByDevice ?? 0d));
            builder.CloseElement();
            builder.AddMarkupContent(273, "\r\n                                ");
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "ml-auto mr-2");
            builder.AddEventStopPropagationAttribute(276, "onclick", true);
            builder.OpenElement(277, "label");
            builder.AddAttribute(278, "class", "relative inline-flex items-center cursor-pointer");
            builder.OpenElement(279, "input");
            builder.AddAttribute(280, "type", "checkbox");
            builder.AddAttribute(281, "class", "sr-only peer");
            builder.AddAttribute(282, "checked", _showCompassDirectionByDevice);
            builder.AddAttribute(283, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Handle_CompassDirectionByDeviceClick));
            builder.CloseElement();
            builder.AddMarkupContent(284, "\r\n\r\n                                        <div class=\"w-11 h-6 bg-gray-200 dark:bg-gray-700 rounded-full\r\n                                                peer-checked:bg-green-600\r\n                                                transition-colors duration-200\r\n                                                relative\r\n                                                after:content-['']\r\n                                                after:absolute after:top-[2px] after:left-[2px]\r\n                                                after:h-5 after:w-5 after:bg-white after:rounded-full\r\n                                                after:transition-transform\r\n                                                peer-checked:after:translate-x-full\"></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (settings.WindDirection == 0)
                builder.AddMarkupContent(285, "<div class=\"ml-2 text-sm\">град.</div>");
            else
                builder.AddMarkupContent(286, "<div class=\"ml-2 text-sm\">дел. угл.</div>");
            builder.OpenElement(287, "div");
            builder.AddAttribute(288, "class", "ml-1 mt-1 text-lg text-left leading-6");
            builder.AddMarkupContent(289, "Направление ветра относительно ");
            // Completes the label with the device kind from GetCurrentDeviceTypeName.
            builder.AddContent(290, GetCurrentDeviceTypeName());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(291, "\r\n\r\n                    \r\n                    ");

            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "flex flex-col items-start rounded-lg border-[#F9F9F9] border-2 bg-[#F3F3F3]\r\n                                                                dark:bg-[#1C1B1F] dark:border-[#696270] leading-4 p-2 mt-2");
            builder.OpenElement(294, "div");
            builder.AddAttribute(295, "class", "flex items-center ml-1 w-full");
            builder.AddMarkupContent(296, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"lucide lucide-fold-vertical-icon lucide-fold-vertical\"><path d=\"M12 22v-6\"></path>\r\n                                <path d=\"M12 8V2\"></path>\r\n                                <path d=\"M4 12H2\"></path>\r\n                                <path d=\"M10 12H8\"></path>\r\n                                <path d=\"M16 12h-2\"></path>\r\n                                <path d=\"M22 12h-2\"></path>\r\n                                <path d=\"m15 19-3-3-3 3\"></path>\r\n                                <path d=\"m15 5-3 3-3-3\"></path></svg>\r\n                            ");
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "text-orange-500 text-2xl font-bold ml-1 flex w-full");
            builder.OpenElement(299, "div");
            // The average direction relative to north comes from HistoryByNord. Only its direction
            // is kept; the speed part of that average is discarded.
            builder.AddContent(300, GetAngleBySettings(_avgWindDirectionByNord));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (settings.WindDirection == 0)
                builder.AddMarkupContent(301, "<div class=\"ml-2 text-sm\">град.</div>");
            else
                builder.AddMarkupContent(302, "<div class=\"ml-2 text-sm\">дел. угл.</div>");
            builder.AddMarkupContent(303, "<div class=\"ml-1 mt-1 text-lg text-left leading-6\">Среднее направление ветра отн. севера\r\n                        </div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(304, "\r\n\r\n                \r\n                ");

            // Slides 4 and 5: charts
            builder.AddMarkupContent(305, "<div class=\"w-full flex-shrink-0 overflow-y-auto p-2\"><div id=\"chart2\" class=\"w-full h-full mobile-landscape-chart\"></div></div>\r\n\r\n                \r\n                ");
            builder.AddMarkupContent(306, "<div class=\"w-full flex-shrink-0 overflow-y-auto p-2\"><div id=\"chart\" class=\"ww-full h-full mobile-landscape-chart\"></div></div>");
            builder.CloseElement();
            builder.AddMarkupContent(307, "\r\n            \r\n            ");

            // Pagination
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "flex w-full justify-center gap-2 text-black py-2 absolute bottom-3 mobile-landscape-pagination");
            // Five buttons, one per slide. The count must match the five slides above and the
            // upper bound of 4 checked in OnTouchEnd.
            for (int i = 0; i < 5; i++)
            {
                // Copies the loop variable. Without the copy the lambda would capture the single
                // i, which ends at 5, and every button would navigate to index 5, past the last
                // slide.
                int index = i;
                builder.OpenElement(310, "button");
                builder.AddAttribute(311, "type", "button");
                builder.AddAttribute(312, "class", "px-3 py-1 text-xs rounded " + (index == _currentSlide ? "bg-gray-200 text-black" : "bg-transparent dark:text-white"));
                builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSlideClick(index)));
                // Button labels are 1-based, so index 0 is labelled 1.
                builder.AddContent(314, index + 1);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(315, "\r\n\r\n");

            // Busy overlay with a waiting text, raised while a sleep or wake command is pending.
            builder.OpenComponent<BusyContentControl>(316);
            builder.AddComponentParameter(317, "Text", "Ожидание ...");
            // Stores the rendered overlay instance so that event handlers can call SetBusy on it.
            builder.AddComponentReferenceCapture(318, value => _busyContentControl = (BusyContentControl)value);
            builder.CloseComponent();
        }


        /// <summary>
        /// Reads the checkbox value as a bool, and anything that is not a bool counts as false.
        /// Turning this toggle on turns the by-device toggle off. Turning it off leaves the other
        /// toggle unchanged, so with both off the hand falls back to the raw WindDirection.
        /// </summary>
        private void Handle_CompassDirectionClick(ChangeEventArgs e)
        {
            _showCompassDirection = e.Value is bool b && b;
            if (_showCompassDirection)
                _showCompassDirectionByDevice = false;
        }

        /// <summary>
        /// Mirror of Handle_CompassDirectionClick: turning this toggle on clears the north-relative
        /// toggle, and turning it off changes nothing else.
        /// </summary>
        private void Handle_CompassDirectionByDeviceClick(ChangeEventArgs e)
        {
            _showCompassDirectionByDevice = e.Value is bool b && b;
            if (_showCompassDirectionByDevice)
                _showCompassDirection = false;
        }


        /// <summary>
        /// Maps the MAUI device idiom to the Russian genitive word that completes the label
        /// "Направление ветра относительно …". Any idiom not listed, including an unknown one, gets
        /// the generic word for device.
        /// </summary>
        private static string GetCurrentDeviceTypeName()
        {
            var idiom = DeviceInfo.Current.Idiom;

            if (idiom == DeviceIdiom.Phone)
                return "телефона";
            else if (idiom == DeviceIdiom.Tablet)
                return "планшета";
            else if (idiom == DeviceIdiom.Desktop)
                return "компьютера";
            else if (idiom == DeviceIdiom.TV)
                return "телевизора";
            else if (idiom == DeviceIdiom.Watch)
                return "часов";

            return "устройства";
        }


        /// <summary>
        /// Runs only on the first render, because the chart divs exist only after it. It imports
        /// the page's JS module, calls initChartsBase, waits 300 ms, then calls forceReinitCharts,
        /// resizeCharts and registerOrientationResize in that order. Any failure, including a
        /// failed import, is written to the console and swallowed. _jsModule keeps whatever was
        /// assigned before the failure, and callers treat a null module as having no charts.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    _jsModule =
                        await _JsRuntime.InvokeAsync<IJSObjectReference>("import", "./Pages/StationDetail.razor.js");

                    if (_jsModule != null)
                    {
                        await _jsModule.InvokeVoidAsync("initChartsBase");

                        await Task.Delay(300);

                        await _jsModule.InvokeVoidAsync("forceReinitCharts");
                        await _jsModule.InvokeVoidAsync("resizeCharts");
                        await _jsModule.InvokeVoidAsync("registerOrientationResize");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"JS ERROR: {ex}");
            }
            await base.OnAfterRenderAsync(firstRender);
        }

        /// <summary>
        /// Subscribes to the manager's events. DisposeAsync must remove the same two handlers, or
        /// the manager would keep calling into a disposed page.
        /// </summary>
        protected override void OnInitialized()
        {
            _AppManager.MeteoManager.OnMeteoStateChanged += Handle_DataChangeWrapper;
            _AppManager.MeteoManager.OnResponseCommand += Handle_OnResponseCommand;

            base.OnInitialized();
        }

        private void OnSleepChanged(ChangeEventArgs e)
        {
            if (_AppManager.SelectedMeteo == null)
                return;

            bool value = e.Value is bool b && b;

            Handle_SleepChange(_AppManager.SelectedMeteo, value);
        }

        /// <summary>
        /// Runs on every parameter set and queries the text-to-speech locales each time. The voice
        /// button shows only when some locale's Language contains "ru" in any letter case, such as
        /// "ru" or "RU".
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var list = await TextToSpeech.Default.GetLocalesAsync();

            _voiceIsVisible = list.Any(i => i.Language.Contains("ru", StringComparison.InvariantCultureIgnoreCase));
            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Any command response clears the busy overlay raised by Handle_SleepChange; the response
        /// byte is not inspected.
        /// </summary>
        private void Handle_OnResponseCommand(byte obj)
        {
            _busyContentControl.SetBusy(false);
        }

        /// <summary>
        /// Runs for each meteo state change, possibly off the renderer's thread. When a module is
        /// selected and its WindSpeed is strictly above 0.4 (exactly 0.4 is skipped), it sends the
        /// speed and direction to the charts. It then reloads both averages and the compass flag,
        /// and re-renders through InvokeAsync so the render runs on the renderer's context.
        /// </summary>
        private async Task Handle_DataChange()
        {
            if (_AppManager.SelectedMeteo != null)
            {
                if (_jsModule != null && (_AppManager.SelectedMeteo.WindSpeed > 0.4m))
                {
                    await _jsModule.InvokeVoidAsync("AddDataToChart",
                        _AppManager.SelectedMeteo.WindSpeed,
                        _AppManager.SelectedMeteo.WindDirection
                    );
                }
            }

            // With no module selected the id falls back to 0, so any history stored under id 0
            // would be shown.
            byte id = _AppManager.SelectedMeteo?.Id ?? 0;

            if (_AppManager.MeteoManager.History.TryGetValue(id, out var history))
            {
                // GetVectorAverageData returns the average speed and the average direction as a
                // tuple, in that order.
                var (avgSpeed, avgDir) = history.GetVectorAverageData();

                _avgWindDirection = avgDir;
                _avgWindSpeed = avgSpeed;
            }

            if (_AppManager.MeteoManager.HistoryByNord.TryGetValue(id, out var historyNord))
            {
                // Only the direction is taken from the north-relative history.
                var (_, avgDir) = historyNord.GetVectorAverageData();

                _avgWindDirectionByNord = avgDir;
            }


            _isShowCompass = _AppManager.SelectedMeteo?.IsCompass ?? false;
            // InvokeAsync is needed because the event that triggers this method may be raised
            // outside the Blazor dispatcher.
            await InvokeAsync(StateHasChanged);
        }

        private void handle_Back()
        {
            // Returns to the station list; disposal then unsubscribes the events and releases the
            // JS module.
            _NavigationManager.NavigateTo("/stations");
        }

        private Task OnSlideClick(int index)
        {
            // Clicks go through the same guarded path as swipes, so a click during a slide change
            // is dropped.
            return NavigateToSlide(index);
        }

        /// <summary>
        /// Removes both event handlers first so the manager stops calling in. It then disposes the
        /// JS module and sets it to null so that later chart calls are skipped.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _AppManager.MeteoManager.OnMeteoStateChanged -= Handle_DataChangeWrapper;
            _AppManager.MeteoManager.OnResponseCommand -= Handle_OnResponseCommand;

            if (_jsModule != null)
            {
                await _jsModule.DisposeAsync();
                _jsModule = null;
            }
        }

        /// <summary>
        /// Adapts the Task-returning Handle_DataChange to the void event signature. The returned
        /// task is discarded, so the event raiser continues without waiting for the chart call or
        /// the re-render.
        /// </summary>
        private void Handle_DataChangeWrapper() => Handle_DataChange();

        /// <summary>
        /// Returns early when the dial type is unchanged, so repeated clicks do not save the
        /// settings again. Otherwise it writes the shared setting and persists it. The click
        /// callback re-renders the component afterwards, which moves the underline.
        /// </summary>
        private void Handle_ClockChange(int type)
        {
            if (_AppManager.MeteoManager.MeteoAppSettings.CompassType == type)
                return;

            _AppManager.MeteoManager.MeteoAppSettings.CompassType = type;
            _AppManager.MeteoManager.SaveSettings();
        }

        /// <summary>
        /// Toggle: if this module is the one being voiced, clearing VoiceMeteo stops it; otherwise
        /// voice switches to this module. Two null ids compare equal.
        /// </summary>
        private async Task Handle_VoiceClick()
        {
            if (_AppManager.SelectedMeteo?.Id == _AppManager.MeteoManager.VoiceMeteo?.Id)
                _AppManager.MeteoManager.VoiceMeteo = null;
            else
                _AppManager.MeteoManager.StartVoice(_AppManager.SelectedMeteo);
        }

        /// <summary>
        /// Raises the busy overlay, then updates IsEnabled on the module immediately so the power
        /// icon changes before any reply. It sends sleep for false and wake for true, addressed by
        /// module id. The overlay stays up until Handle_OnResponseCommand sees a response. This
        /// method requires the first render to have captured _busyContentControl.
        /// </summary>
        private void Handle_SleepChange(MeteoInfo? item, bool value)
        {
            if (item == null)
                return;

            _busyContentControl.SetBusy(true);

            item.IsEnabled = value;

            if (!value)
            {
                _AppManager.MeteoManager.SleepSlave(item.Id);
            }
            else
            {
                _AppManager.MeteoManager.WakeSlave(item.Id);
            }
        }


        /// <summary>
        /// Drops the request while another slide change is in progress. Otherwise it sets the
        /// slide, re-renders, yields once so the render can run, then asks the JS module to resize
        /// the charts, whose containers have just moved. _isSliding is cleared only at the very
        /// end.
        /// </summary>
        private async Task NavigateToSlide(int slideIndex)
        {
            if (_isSliding)
                return;

            _isSliding = true;

            _currentSlide = slideIndex;
            await InvokeAsync(StateHasChanged);

            await Task.Yield();

            if (_jsModule != null)
                await _jsModule.InvokeVoidAsync("resizeCharts");

            _isSliding = false;
        }

        /// <summary>
        /// Records only the first touch's horizontal position; any other fingers are ignored.
        /// </summary>
        private void OnTouchStart(TouchEventArgs e)
        {
            if (e.Touches.Length > 0)
                _touchStartX = e.Touches[0].ClientX;
        }

        /// <summary>
        /// Uses ChangedTouches because on touchend the lifted finger is no longer in Touches. A
        /// move of less than 50 pixels counts as a tap and is ignored. For example, start 300 and
        /// end 220 give a delta of 80, a leftward swipe, so _currentSlide 1 becomes 2. Start 220
        /// and end 300 give -80 and go back one slide. The index stays between 0 and 4.
        /// </summary>
        private async Task OnTouchEnd(TouchEventArgs e)
        {
            if (_isSliding)
                return;

            if (e.ChangedTouches.Length == 0)
                return;

            _touchEndX = e.ChangedTouches[0].ClientX;

            double delta = _touchStartX - _touchEndX;

            if (Math.Abs(delta) < 50)
                return;

            if (delta > 0 && _currentSlide < 4)
            {
                await NavigateToSlide(_currentSlide + 1);
            }
            else if (delta < 0 && _currentSlide > 0)
            {
                await NavigateToSlide(_currentSlide - 1);
            }
        }

        /// <summary>
        /// Formats an angle by the WindDirection setting. With 0 it shows whole degrees rounded by
        /// N0, so 123.6 gives "124". Any other value truncates the angle to int (123) and converts
        /// it with AngleToGoniometerDivision.
        /// </summary>
        private string GetAngleBySettings(double angle)
        {
            if (_AppManager.MeteoManager.MeteoAppSettings.WindDirection == 0)
                return angle.ToString("N0");

            return MeteoDataExtension.AngleToGoniometerDivision((int)angle);
        }

    }
}
