/*
 * Drives the tray NotifyIcon: it loads icons by resource name, maps presence states to coloured
 * icons, and updates the tooltip, skipping work when a value is unchanged. It also holds the data
 * of the last call, so a click on the balloon tip opens that call's link through App.OpenCallLink,
 * while closing the balloon forgets it; that field is guarded by a lock on the instance.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Drawing;
using System.Collections.Generic;
using Common;

namespace IntegrationCenter
{
    public class NotifyIconManager
    {
        private NotifyIcon _NotifyIcon;
        private InCallData _LastCallInfo;

        private String _IconResourceName = String.Empty;
        private String _IconText = String.Empty;

        /// <summary>
        /// Keys are lower-case state names; several states share one icon.
        /// </summary>
        private Dictionary<string, string> _IconStateMap = new Dictionary<string, string>()
        {
            {"available", "Icons.TrayGreen.png"},
            {"chat", "Icons.TrayGreen.png"},
            {"away", "Icons.TrayYellow.png"},
            {"xa", "Icons.TrayYellow.png"},
            {"dnd", "Icons.TrayRed.png"},
            {"unavailable", "Icons.TrayRed.png"}
        };

        public NotifyIconManager(NotifyIcon notifyIcon)
        {
            _NotifyIcon = notifyIcon;
            _NotifyIcon.BalloonTipClicked += new EventHandler(NotifyIcon_BalloonTipClicked);
            _NotifyIcon.BalloonTipClosed += new EventHandler(NotifyIcon_BalloonTipClosed);
        }

        public void SetIcon(string iconResourceName)
        {
            // The case-insensitive compare against the cached name skips reloading the same icon;
            // when LoadIcon returns null the name is not cached, so the next call tries again.
            if (String.Compare(_IconResourceName, iconResourceName, true) != 0)
            {
                System.Drawing.Icon icon = ResourceLoader.LoadIcon(iconResourceName);
                if (icon != null)
                {
                    _NotifyIcon.Icon = icon;
                    _IconResourceName = iconResourceName;
                }
            }
        }

        public void SetIconText(String text)
        {
            if (String.Compare(_IconText, text) != 0)
            {
                _NotifyIcon.Text = text;
                _IconText = text;
            }
        }

        public void SetIconByState(string state)
        {
            // The state must not be null; for example "DND" becomes "dnd" and picks the red icon,
            // while a state not in the map leaves the icon as it is.
            var lcState = state.ToLower();
            if (_IconStateMap.ContainsKey(lcState))
            {
                SetIcon(_IconStateMap[lcState]);
            }
        }

        public void SetLastCallInfo(InCallData lastCallInfo)
        {
            lock (this)
            {
                _LastCallInfo = lastCallInfo;
            }
        }

        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            lock (this)
            {
                if (_LastCallInfo != null)
                {
                    // The clicked call, even if the field changes before the dispatcher runs this.
                    InCallData lastCallInfo = _LastCallInfo;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        App.OpenCallLink(lastCallInfo);
                    }));
                }
            }
        }

        private void NotifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            lock (this)
            {
                _LastCallInfo = null;
            }
        }
    }
}
