/*
 * Holds a failure cause from Kind alongside the usual message and inner exception, with every
 * public constructor chaining into one that sets it.
 */
using System;
using System.Runtime.Serialization;

namespace Dali.DcaApp
{
    [Serializable]
    class DcaException : Exception
    {
        public enum Kind
        {
            Unknown,
            MissingIndividualId,
            MissingInterface,
            NoResponse
        }

        public Kind Reason { get; private set; }

        public DcaException() : this(Kind.Unknown) { }
        public DcaException(string theMessage, Exception theInnerException) : this(Kind.Unknown, theMessage, theInnerException) { }
        public DcaException(Kind theReason) : this(theReason, string.Empty) { }
        public DcaException(Kind theReason, string theMessage) : this(theReason, theMessage, null) { }
        /// <summary>
        /// The only place Reason is set; the shorter overloads pass Unknown, an empty message or a
        /// null inner exception.
        /// </summary>
        public DcaException(Kind theReason, string theMessage, Exception theInnerException) : base(theMessage, theInnerException) { Reason = theReason; }

        /// <summary>
        /// Called during deserialization; the base restores message and inner exception.
        /// </summary>
        protected DcaException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
