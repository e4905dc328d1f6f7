using SeldeNex.Components;
using SeldeNex.Enums;
using SeldeNex.Interfaces;
using SeldeNex.Models;
using SeldeNex.Services;
using SeldeNex.Services.PartialMethods;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Networking;
using System;
using System.Threading.Tasks;

namespace SeldeNex.Pages
{
    [Route("/")]
    public class Index : ComponentBase, IDisposable
    {
        private const string DeviceCardClass =
            "border border-gray-200 dark:border-gray-700 flex shadow-sm p-2 rounded-lg bg-white dark:bg-[#2a2a2a]";

        private const string ActiveTabClass = "border-black dark:border-white text-black dark:text-white";
        private const string InactiveTabClass = "border-transparent text-gray-500";

        private readonly bool _isFenveliaLogo = true;

        [Inject] private NavigationManager _NavigationManager { get; set; } = default!;
        [Inject] private AppManager _AppManager { get; set; } = default!;

        private static bool _startupUpdateGateHandled;
        private bool _isScanning = false;
        private List<BDIViewModel> _myDevices = [];
        private readonly List<BDIViewModel> _discoveredDevices = [];
        private bool _isMyVisible = true;
        private AlertControl? _alertControl;
        private ToastControl? _toastControl;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-col h-screen bg-[#ECECEC] dark:bg-[#1C1B1F] min-[800px]:flex-row relative dark:text-slate-400");

            // Left pane: logo, version and scan button
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex-1 flex flex-col min-h-0");
            if (_isFenveliaLogo)
            {
                builder.AddMarkupContent(4,
                    "<img src=\"./img/logo_light.png\" alt class=\"w-[200px] h-auto mx-auto my-5 min-[800px]:my-auto dark:hidden\">" +
                    "<img src=\"./img/logo_dark.png\" alt class=\"w-[200px] h-auto mx-auto my-5 min-[800px]:my-auto hidden dark:block\">");
            }
            else
            {
                builder.AddMarkupContent(5, "<img src=\"./img/alfa.png\" alt class=\"w-[200px] h-auto mx-auto my-5 min-[800px]:my-auto\">");
            }
            builder.AddMarkupContent(6, "<div class=\"text-3xl font-thin text-center\">Cyclone-1500</div>");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "text-base mt-0 text-center");
            builder.AddContent(9, "version ");
            builder.AddContent(10, AppUpdateManager.GetVersionCode());
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "min-[800px]:my-auto flex flex-col items-center");
            if (!_isScanning)
            {
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Handle_ClickDiscovery));
                builder.AddAttribute(16, "class", "flex items-center gap-2 px-4 py-2 mt-2 border rounded-lg text-sm font-medium hover:bg-gray-100 dark:hover:bg-gray-800 active:scale-95 transition");
                builder.AddMarkupContent(17,
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"w-5 h-5\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\">" +
                    "<path stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"m7 7 10 10-5 5V2l5 5L7 17\"></path>" +
                    "<line x1=\"18\" x2=\"21\" y1=\"12\" y2=\"12\"></line>" +
                    "<line x1=\"3\" x2=\"6\" y1=\"12\" y2=\"12\"></line></svg>" +
                    " Сканировать ");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(18,
                    "<div class=\"flex items-center gap-2 h-[70px]\">" +
                    "<span class=\"w-5 h-5 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>" +
                    "<span>Поиск устройств ...</span></div>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // Right pane: tabs and device lists
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "flex-1 flex flex-col min-h-0");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "flex justify-center my-2 gap-2");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isMyVisible = true));
            builder.AddAttribute(26, "class", "px-4 py-2 text-sm border-b-2 transition " + (_isMyVisible ? ActiveTabClass : InactiveTabClass));
            builder.AddMarkupContent(27, "Список станций");
            builder.CloseElement();
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isMyVisible = false));
            builder.AddAttribute(31, "class", "px-4 py-2 text-sm border-b-2 transition " + (!_isMyVisible ? ActiveTabClass : InactiveTabClass));
            builder.AddMarkupContent(32, "Новые устройства");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "border border-gray-300 dark:border-gray-600 rounded-lg mx-4 mb-4 p-2 overflow-y-auto mobile-portrait-half flex-1 min-h-0");

            // Saved devices
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "flex flex-col gap-2 " + (_isMyVisible ? "" : "hidden"));
            foreach (BDIViewModel dev in _myDevices)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", DeviceCardClass);
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "flex-1");
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "font-medium");
                builder.AddContent(44, dev.Device.Name);
                builder.CloseElement();
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "text-slate-500 text-xs mt-0.5");
                builder.AddContent(48, dev.Device.GetMacAddress());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "flex items-center gap-2");
                if (dev.IsConnecting)
                {
                    builder.AddMarkupContent(52,
                        "<button disabled class=\"flex items-center gap-1 px-2 py-1 text-xs border rounded-md opacity-70 cursor-not-allowed\">" +
                        "<span class=\"w-3 h-3 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>" +
                        " Соединение ... </button>");
                }
                else
                {
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_ConnectToDevice(dev)));
                    builder.AddAttribute(55, "class", "px-2 py-1 text-xs border border-gray-300 dark:border-gray-600 rounded-md hover:bg-gray-100 dark:hover:bg-gray-800 transition");
                    builder.AddMarkupContent(56, "Соединить");
                    builder.CloseElement();
                    builder.OpenElement(58, "button");
                    builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_DeleteDevice(dev)));
                    builder.AddAttribute(60, "class", "px-2 py-1 text-xs border border-gray-300 dark:border-gray-600 rounded-md hover:bg-red-100 dark:hover:bg-red-800 transition");
                    builder.AddMarkupContent(61, "Удалить");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!_myDevices.Any())
            {
                builder.AddMarkupContent(62, "<div class=\"text-center text-sm text-gray-500 py-4\">Нет сохраненных устройств</div>");
            }
            builder.CloseElement();

            // Discovered devices
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "flex flex-col gap-2 " + (_isMyVisible ? "hidden" : ""));
            foreach (BDIViewModel dev in _discoveredDevices)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", DeviceCardClass);
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "flex-1");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "font-medium");
                builder.AddContent(72, dev.Device.Name);
                builder.CloseElement();
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "text-slate-500 text-xs mt-0.5");
                builder.AddContent(76, dev.Device.GetMacAddress());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "flex items-center gap-2");
                if (dev.IsConnecting)
                {
                    builder.AddMarkupContent(80,
                        "<button disabled class=\"flex items-center gap-1 px-2 py-1 text-xs border rounded-md opacity-70\">" +
                        "<span class=\"w-3 h-3 border-2 border-gray-400 border-t-transparent rounded-full animate-spin\"></span>" +
                        " Соединение ... </button>");
                }
                else
                {
                    builder.OpenElement(81, "button");
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Handle_ConnectToDevice(dev)));
                    builder.AddAttribute(83, "class", "px-2 py-1 text-xs border border-gray-300 dark:border-gray-600 rounded-md hover:bg-gray-100 dark:hover:bg-gray-800 transition");
                    builder.AddMarkupContent(84, "Соединить");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!_discoveredDevices.Any() && _isScanning)
            {
                builder.AddMarkupContent(85, "<div class=\"text-center text-sm text-gray-500 py-4\">Поиск устройств...</div>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<AlertControl>(87);
            builder.AddComponentReferenceCapture(88, value => _alertControl = (AlertControl)value);
            builder.CloseComponent();

            builder.OpenComponent<ToastControl>(90);
            builder.AddComponentReferenceCapture(91, value => _toastControl = (ToastControl)value);
            builder.CloseComponent();
        }

        protected override async Task OnParametersSetAsync()
        {
            _AppManager.MeteoManager.OnConnectionStateChanged -= Handle_OnConnectStateChange;
            _AppManager.MeteoManager.OnDiscovered -= Handle_OnDiscovered;
            _AppManager.MeteoManager.OnBleError -= Handle_OnBleError;

            _AppManager.MeteoManager.OnConnectionStateChanged += Handle_OnConnectStateChange;
            _AppManager.MeteoManager.OnDiscovered += Handle_OnDiscovered;
            _AppManager.MeteoManager.OnBleError += Handle_OnBleError;

            _myDevices = _AppManager.MeteoManager.GetDevicesList()
                .Select(c => new BDIViewModel { Device = c }).ToList();

            if (_AppManager.MeteoManager.ConnectionState == BluetoothConnectionState.Connected)
            {
                this._isScanning = true;
                
                await _AppManager.MeteoManager.DisconnectAsync();
                
                this._isScanning = false;
            }

            StateHasChanged();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender || _startupUpdateGateHandled)
            {
                return Task.CompletedTask;
            }

            _startupUpdateGateHandled = true;
#if ANDROID
            if (OperatingSystem.IsAndroid() && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                _NavigationManager.NavigateTo("/startup-update", forceLoad: false);
            }
#endif
            return Task.CompletedTask;
        }

        private void Handle_OnDiscovered(BluetoothDeviceInfo dev)
        {
            _discoveredDevices.Add(new BDIViewModel { Device = dev });
            InvokeAsync(StateHasChanged);
        }

        private async void Handle_ClickDiscovery()
        {
            if (!await new AppPreferencesService().CheckIsLocationEnabled())
                return;

            _discoveredDevices.Clear();
            _isScanning = true;
            _isMyVisible = false;
            StateHasChanged();
            await _AppManager.MeteoManager.DisconnectAsync();
            _AppManager.MeteoManager.Connect();
        }

        private void Handle_OnConnectStateChange(BluetoothConnectionState e)
        {
            if (e == BluetoothConnectionState.Connected)
            {
                _NavigationManager.NavigateTo("/stations", forceLoad: false);
            }
            else
            {
                _isScanning = false;
                _myDevices.ForEach(c => c.IsConnecting = false);
                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            _AppManager.MeteoManager.OnConnectionStateChanged -= Handle_OnConnectStateChange;
            _AppManager.MeteoManager.OnDiscovered -= Handle_OnDiscovered;
            _AppManager.MeteoManager.OnBleError -= Handle_OnBleError;
        }

        public class BDIViewModel
        {
            public BluetoothDeviceInfo Device { get; set; } = default!;
            public bool IsConnecting { get; set; } = false;
        }

        private void Handle_DeleteDevice(BDIViewModel dev)
        {
            if (_myDevices.Any(c => c.IsConnecting == true))
                return;

            BDIViewModel? vm = _myDevices
                .FirstOrDefault(c => c.Device.Address == dev.Device.Address);
            if (vm == null)
                return;

            this._myDevices.Remove(vm);

            _AppManager.MeteoManager.SaveDeviceList(_myDevices.Select(c => c.Device).ToList());
        }

        private async void Handle_ConnectToDevice(BDIViewModel dev)
        {
            if(_myDevices.Any(c => c.IsConnecting == true))
                return;

            dev.IsConnecting = true;

            if(_myDevices.FirstOrDefault(c => c.Device.Address == dev.Device.Address) == null)
            {
                this._myDevices.Add(dev);
            }

            this._AppManager.MeteoManager
                .SaveDeviceList(this._myDevices.Select(c => c.Device).ToList());

            await this._AppManager.MeteoManager.ConnectToDeviceAsync(dev.Device);
        }

        private void Handle_OnBleError(string message)
        {
            _toastControl!.Show(message);
        }

        [Inject] private IJSRuntime JS { get; set; } = default!;

    }
}
