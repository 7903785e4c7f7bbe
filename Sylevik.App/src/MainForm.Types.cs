/*
 * Private enums and plain structs that MainForm uses for account screens, its own connection
 * state, document row clicks, window flashing and layout measurements. Every enum numbers its
 * values explicitly from zero.
 */
using System;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        private enum AccountScreen
        {
            Profile = 0,
            Plans = 1,
            Support = 2,
            Devices = 3,
            Payments = 4,
            Billing = 5
        }

        private enum ConnectionState
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
            Disconnecting = 3,
            Error = 4
        }

        internal enum DocRowClick
        {
            Nothing = 0,
            OpenUrl = 1,
            OpenSection = 2
        }

        /// <summary>
        /// The fields match the Win32 FLASHWINFO layout in order and width. A struct's default
        /// sequential layout keeps that order, so reordering or resizing fields would break it.
        /// </summary>
        private struct FlashInfo
        {
            public uint CbSize;
            public IntPtr Hwnd;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        /// <summary>
        /// A value bundle of layout measurements; TileGrid is the only flag.
        /// </summary>
        internal struct Grid
        {
            public int Shrink;
            public int StageWidth;
            public int DialSize;
            public int SurfaceHeight;
            public int StatusTop;
            public int TextTop;
            public int TextBottom;
            public int TrafficBarWidth;
            public bool TileGrid;
            public int TileHeight;
            public int PlanStripTop;
            public int Air;
            public int WindowHeight;
        }

        private enum PlansMode
        {
            Default = 0,
            Renew = 1,
            Upgrade = 2,
            EmailGate = 3
        }
    }
}
