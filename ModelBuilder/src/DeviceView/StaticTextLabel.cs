/*
 * A screen label showing fixed text, "Static Text" until the user edits it.
 */
using System;
using System.ComponentModel;

namespace ModelBuilder.DeviceView
{
    [Serializable()]
    public class StaticTextLabel : Label
    {
        [Category("Data")]
        [Description("The text shown.")]
        public string Text { get; set; } = "Static Text";
    }
}
