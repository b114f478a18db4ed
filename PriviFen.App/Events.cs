/*
 * Static events let settings code and pages signal each other without holding direct references. A
 * sender calls a Raise method, which forwards its sender and args to whatever handlers are
 * subscribed at that moment. Raising an event that has no subscribers does nothing.
 */
using System;
using Windows.UI.Xaml.Controls;

namespace PriviFen.App
{
    public static class Events
    {
        /// <summary>
        /// The same object goes to every handler, so a handler can set Value and the raiser reads
        /// it after the Raise call returns.
        /// </summary>
        public class RequestVariableEventArgs : EventArgs
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }
		
        /// <summary>
        /// Handlers receive the page's command bar and can add their own buttons to it.
        /// </summary>
        public class GamePageAddCommandsEventArgs : EventArgs
        {
            public CommandBar BottomCommandBar { get; set; }
        }
		
        public static class Settings
        {
            /// <summary>
            /// Static events keep their subscribers reachable until each handler is removed.
            /// </summary>
            public static event EventHandler TouchpadSettingChanged;
            public static event EventHandler<RequestVariableEventArgs> RequestVariable;
            public static event EventHandler<GamePageAddCommandsEventArgs> GamePageAddCommands;

            public static void RaiseTouchpadSettingChanged(object sender, EventArgs args)
            {
                // Without this check, invoking an event that has no subscribers would throw a
                // NullReferenceException.
                if (TouchpadSettingChanged != null)
                    TouchpadSettingChanged(sender, args);
            }

            public static void RaiseRequestVariable(object sender, RequestVariableEventArgs args)
            {
                if (RequestVariable != null)
                    RequestVariable(sender, args);
            }

            public static void RaiseGamePageAddCommands(object sender, GamePageAddCommandsEventArgs args)
            {
                if (GamePageAddCommands != null)
                    GamePageAddCommands(sender, args);
            }

        }
    }
}
