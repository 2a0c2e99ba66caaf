/*
 * A screen element holding one rule: a program variable, a comparison with a value kept as text,
 * and an action for when the comparison holds. Action and ActionDetails are kept in step. Setting
 * Action puts a new details object of the matching class into ActionDetails, unless it already
 * holds one. The two XmlElement attributes let the serializer write and read ActionDetails as
 * either class, told apart by element name.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ModelBuilder.DeviceView
{
    /// <summary>
    /// When a program variable meets a condition, the device beeps or hides a screen element.
    /// </summary>
    [Serializable()]
    public class ScreenRule : ScreenElement
    {
        public enum ScreenRuleConditionType
        {
            [Description("Greater Than")] GreaterThan,
            [Description("Less Than")] LessThan,
            [Description("Equals")] Equals,
            [Description("Does Not Equal")] DoesNotEqual
        };

        public enum ScreenRuleActionType
        {
            [Description("Beep")] Beep,
            [Description("Hide Screen Element")] HideScreenElement
        };

        [Serializable()]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public class BeepAction
        {
            [Description("How many times the beep is set.")]
            public int NumberOfBeeps { get; set; } = 1;

            [Description("The beep value sent to the device.")]
            public int BeepDuration { get; set; } = 1;

            public override string ToString() { return "Beep"; }
        }

        [Serializable()]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public class HideScreenElementAction
        {
            [Description("The name of the screen element to hide.")]
            public string ElementToHide { get; set; }

            public override string ToString() { return "Hide " + ElementToHide; }
        }

        /// <summary>
        /// Beep by default, matching the BeepAction that ActionDetails starts with.
        /// </summary>
        private ScreenRuleActionType mAction = ScreenRuleActionType.Beep;

        [Category("Rule")]
        [Description("The program value tested.")]
        [TypeConverter(typeof(EnumTypeConverter))]
        public ProgramVariableLabel.ProgramVariableType Variable { get; set; } = ProgramVariableLabel.ProgramVariableType.Prediction1;

        [Category("Rule")]
        [Description("How the program value is compared with Value.")]
        [TypeConverter(typeof(EnumTypeConverter))]
        public ScreenRuleConditionType Condition { get; set; } = ScreenRuleConditionType.GreaterThan;

        /// <summary>
        /// Kept as text. With the defaults, the rule fires when Prediction1 is greater than 0.
        /// </summary>
        [Category("Rule")]
        [Description("The value the program value is compared with.")]
        public string Value { get; set; } = "0";

        /// <summary>
        /// Changing the action gives ActionDetails the details of the new action.
        /// </summary>
        [Category("Rule")]
        [Description("What happens when the condition is met.")]
        [TypeConverter(typeof(EnumTypeConverter))]
        [RefreshProperties(RefreshProperties.All)]
        public ScreenRuleActionType Action
        {
            get { return mAction; }
            set
            {
                mAction = value;
                // Details of the same kind are kept, so choosing the current action again does not
                // reset NumberOfBeeps, BeepDuration or ElementToHide. RefreshProperties.All has
                // the grid re-read ActionDetails after the swap.
                if (value == ScreenRuleActionType.Beep && !(ActionDetails is BeepAction))
                    ActionDetails = new BeepAction();
                else if (value == ScreenRuleActionType.HideScreenElement && !(ActionDetails is HideScreenElementAction))
                    ActionDetails = new HideScreenElementAction();
            }
        }

        /// <summary>
        /// Declared as object so that one property can hold either details class. Assigning it
        /// directly does not change Action.
        /// </summary>
        [Category("Rule")]
        [Description("The details of the action.")]
        [XmlElement("BeepAction", typeof(BeepAction))]
        [XmlElement("HideScreenElementAction", typeof(HideScreenElementAction))]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public object ActionDetails { get; set; } = new BeepAction();
    }
}
