using System;
using System.Diagnostics;

namespace valdario {
    /// <summary>
    /// TorsaRia API exception class.
    /// </summary>
    public class TorsaRiaException : System.ApplicationException {
        /// <summary>Constructor with all available input arguments.</summary>
        /// <param name="relatedObject">The object associated with this exception (may be <c>null</c>).</param>
        /// <param name="error">The error value.</param>
        /// <param name="info">Additional information about the error (may be <c>null</c>).</param>
        /// <param name="innerException">Another exception to nest inside this one (may be <c>null</c>).</param>
        public TorsaRiaException(object relatedObject, Error error, string info, System.Exception innerException)
            : base(info == null ? "" : info, innerException) {
            // Skipping one frame leaves out this constructor's own frame. Trimming the end-of-line
            // characters means the first line break found below ends the first remaining frame.
            string trace = new StackTrace(1, true).ToString().Trim(Lib.lib.eol);
            // If the trace has no line break, i is -1 and methodName stays null, so Message then
            // leaves out the bracketed method part.
            int i = trace.IndexOfAny(Lib.lib.eol);
            relObject = relatedObject;
            err = error;
            // A null info is stored as an empty string, so errorInfo never returns null and
            // Message can test for "".
            inf = info == null ? "" : info;
            methodName = (i <= 0) ? null : trace.Substring(0, i).Trim();

            // Message reads all four fields, so the assignments above must come before this call.
            Lib.lib.dnetTrace(TraceLevel.error, "Generating " + Message);
            Lib.lib.dnetTrace(TraceLevel.error, trace);
        }

        /// <summary>Constructor with no <c>innerException</c> parameter.</summary>
        /// <param name="relatedObject">The object associated with this exception (may be <c>null</c>).</param>
        /// <param name="error">The error value.</param>
        /// <param name="info">Additional information about the error (may be <c>null</c>).</param>
        public TorsaRiaException(object relatedObject, Error error, string info) : this(relatedObject, error, info, null) { }
        /// <summary>Constructor with no <c>info</c> or <c>innerException</c> parameters.</summary>
        /// <param name="relatedObject">The object associated with this exception (may be <c>null</c>).</param>
        /// <param name="error">The error value.</param>
        public TorsaRiaException(object relatedObject, Error error) : this(relatedObject, error, null, null) { }
        /// <summary>Constructor with no <c>relatedObject</c> or <c>innerException</c> parameters.</summary>
        /// <param name="error">The error value.</param>
        /// <param name="info">Additional information about the error (may be <c>null</c>).</param>
        public TorsaRiaException(Error error, string info) : this(null, error, info, null) { }
        /// <summary>Constructor with no <c>info</c>, <c>relatedObject</c> or <c>innerException</c> parameters.</summary>
        /// <param name="error">The error value.</param>
        public TorsaRiaException(Error error) : this(null, error, null, null) { }

        /// <summary>Substitutes .NET's exception message with error message and info.</summary>
        public override string Message {
            // For example, err = invalidEntity, info "null entity", no related object and no
            // method give "Error invalidEntity: null entity."
            get { return "Error " + err + (inf == "" ? "" : ": " + inf) + (relObject == null ? "" : " (in " + relObject + ")") + (methodName == null ? "" : " [" + methodName + "]") + "."; }
        }

        /// <summary>Returns the object on which this exception has occurred (may be <c>null</c>), see the <c>relatedObject</c> argument of the constructor.</summary>
        public virtual object relatedObject { get { return relObject; } }
        /// <summary>Returns the error value, see the <c>error</c> argument of the constructor.</summary>
        public virtual Error error { get { return err; } }
        /// <summary>Returns additional information about the error (may be <c>null</c>), see the <c>info</c> argument of the constructor.</summary>
        public virtual string errorInfo { get { return inf; } }
        /// <summary>Returns the full path including namespace and class name, and immediate method and its parameters where this exception has occurred.</summary>
        public virtual string method { get { return methodName == null ? "" : methodName; } }

        /// <summary>
        /// These are set only in the constructor, and the accessor properties expose them
        /// read-only.
        /// </summary>
        private readonly object relObject;
        private readonly Error err;
        private readonly string inf;
        private readonly string methodName;
    }
}
