namespace Dali.Diagnostics
{
    /// <summary>
    /// Writes the trace lines of one component, tagged with its category and name, to the
    /// .NET trace listeners.
    /// </summary>
    public class Trace
    {
        private readonly string mPrefix;
        private readonly bool mIsEnabled;

        public Trace(string theCategory, string theName, bool isEnabled)
        {
            mPrefix = theCategory + "." + theName;
            mIsEnabled = isEnabled;
        }

        public void WriteLine(string theMessage)
        {
            if (mIsEnabled)
            {
                System.Diagnostics.Trace.WriteLine(theMessage, mPrefix);
            }
        }

        public void WriteLine(string theTag, string theFormat, params object[] theArgs)
        {
            WriteLine(theTag + ": " + string.Format(theFormat, theArgs));
        }

        public void Enter(string theMethod)
        {
            WriteLine("Enter " + theMethod);
        }

        public void Leave(string theMethod)
        {
            WriteLine("Leave " + theMethod);
        }
    }
}
