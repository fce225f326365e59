/*
 * Stand-in for UI Automation's UIAutomationTypes assembly, for running IndependentInput under Mono
 * on Linux: only the members that the program names. The UIAutomationClient stand-in makes the
 * control types from their names in the desktop file.
 */
using System.Collections.Generic;

namespace System.Windows.Automation {
    public enum TreeScope {
        Element = 1,
    }

    public class AutomationProperty {
        internal AutomationProperty() { }
    }

    public class ControlType {
        static readonly Dictionary<string, ControlType> named = new Dictionary<string, ControlType>();

        public static readonly ControlType Edit = Named("Edit");
        public static readonly ControlType ComboBox = Named("ComboBox");
        public static readonly ControlType Button = Named("Button");
        public static readonly ControlType CheckBox = Named("CheckBox");
        public static readonly ControlType RadioButton = Named("RadioButton");
        public static readonly ControlType Hyperlink = Named("Hyperlink");
        public static readonly ControlType TabItem = Named("TabItem");
        public static readonly ControlType MenuItem = Named("MenuItem");
        public static readonly ControlType ListItem = Named("ListItem");
        public static readonly ControlType TreeItem = Named("TreeItem");
        public static readonly ControlType Slider = Named("Slider");
        public static readonly ControlType ScrollBar = Named("ScrollBar");
        public static readonly ControlType Thumb = Named("Thumb");

        ControlType() { }

        /// <summary>
        /// One instance a name, so the same type always compares equal; a name that the program
        /// does not name (Text, Pane, Window, ...) gets its own instance the first time.
        /// </summary>
        internal static ControlType Named(string name) {
            lock (named) {
                ControlType type;
                if (!named.TryGetValue(name, out type)) named[name] = type = new ControlType();
                return type;
            }
        }
    }
}
