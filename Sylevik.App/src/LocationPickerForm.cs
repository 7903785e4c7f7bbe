/*
 * Carries the location picker's data: an event argument that holds the chosen code, and a mutable
 * model whose catalog starts as LocationsCatalog.Empty, not null, while the other fields start
 * unset.
 */
using System;
using System.Windows.Forms;
using WinTimer = System.Windows.Forms.Timer;
using AppUi = Sylevik.App.Ui;
using AppUiDpi = Sylevik.App.Ui.Dpi;
using AppUiLineIcons = Sylevik.App.Ui.LineIcons;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed class LocationChosenEventArgs : EventArgs
    {
        public LocationChosenEventArgs(string code)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }

    internal sealed class LocationPickerModel
    {
        public LocationsCatalog Catalog = LocationsCatalog.Empty;
        public string Choice;
        public PingRound Pings;
        public string AutoNowCode;
        public bool CanRequest;
    }
}
