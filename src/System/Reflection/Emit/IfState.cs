/*
 * Holds the two labels an if/else construct needs: where the else branch begins and where the
 * whole block ends.
 */
namespace System.Reflection.Emit
{
    public class IfState
    {
        private Label elseBegin;

        public Label ElseBegin
        {
            get { return elseBegin; }
            set { elseBegin = value; }
        }



        private Label endIf;

        public Label EndIf
        {
            get { return endIf; }
            set { endIf = value; }
        }
    }

}
