/*
 * Records the labels a switch construct uses: a default label and an end-of-switch label, both
 * fixed at construction. It also keeps a settable flag that says whether a default case has been
 * defined.
 */
namespace System.Reflection.Emit
{
    public class SwitchState
    {
        private bool defaultDefined;

        public bool DefaultDefined
        {
            get { return defaultDefined; }
            set { defaultDefined = value; }
        }

        private Label defaultLabel;

        public Label DefaultLabel
        {
            get { return defaultLabel; }
        }

        private Label endOfSwitchLabel;

        public Label EndOfSwitchLabel
        {
            get { return endOfSwitchLabel; }
        }

        public SwitchState(Label defaultLabel, Label endOfSwitchLabel)
        {
            this.defaultLabel = defaultLabel;
            this.endOfSwitchLabel = endOfSwitchLabel;
            // A new switch starts with no default defined; the flag stays false until a caller
            // sets it.
            defaultDefined = false;
        }        
    }

}
