/*
 * Defines exception types whose subclasses each set a severity prefix in their constructors;
 * OutputException traces a message tagged with that prefix, but the Log, Unsupported and BadReturn
 * kinds output nothing.
 */
using System;

namespace IxmeZo.Mseries.QtCreator
{
    public class QtException : Exception
    {
        /// <summary>
        /// Kept only when QtException itself is constructed directly, since every subclass replaces
        /// it.
        /// </summary>
        protected string prefix = "Bad Prefix";

        public QtException(string str)
            : base(str)
        {
        }

        public string Prefix
        {
            get { return prefix; }
            protected set { prefix = value; }
        }

        public virtual void OutputException(string s)
        {
            // Traces the argument s, not this exception's Message, so callers must pass the text
            // themselves.
            LogAccess.Trace("QtCreator: " + Prefix + ": " + s, new object[0]);
        }
    }

    public class QtErrorException : QtException
    {
        public QtErrorException(string str) : base(str) { Prefix = "Error"; }
    }

    public class QtWarningException : QtException
    {
        public QtWarningException(string str) : base(str) { Prefix = "Warning"; }
    }

    public class QtLogException : QtException
    {
        public QtLogException(string str) : base(str) { Prefix = "Log"; }
        public override void OutputException(string s)
        {
        }
    }


    public class QtDebugException : QtException
    {
        public QtDebugException(string str) : base(str) { Prefix = "Debug"; }
    }

    /// <summary>
    /// Inherits QtLogException's empty OutputException, so despite its own prefix it never traces
    /// anything.
    /// </summary>
    public class QtUnsupportedException : QtLogException
    {
        public QtUnsupportedException(string str) : base(str) { Prefix = "Unsupported"; }
    }

    public class QtBadReturnException : QtException
    {
        public QtBadReturnException() : base("") { Prefix = ""; }
        public override void OutputException(string s)
        {
        }
    }


}
