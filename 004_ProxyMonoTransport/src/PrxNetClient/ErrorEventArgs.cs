namespace Proxy.Mono.Transport.PrxNetClient
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// a EventArgs indicates any connection error occurs.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// the constructor
        /// </summary>
        /// <param name="exception">the Exception</param>
        public ErrorEventArgs(Exception exception)
        {
            // With this constructor, SupportedAuthMethods and PimSignonInfo stay null. Listeners
            // must check for null before reading the sign-on details.
            this.Exception = exception;
        }

        /// <summary>
        /// the constructor
        /// </summary>
        /// <param name="exception">the Exception</param>
        /// <param name="supportedAuthMethods">the supported authentication methods</param>
        /// <param name="pimSignonInfo">the PIM Signon Info</param>
        public ErrorEventArgs(Exception exception, string supportedAuthMethods, Dictionary<string, string> pimSignonInfo)
        {
            // The values are stored as given, with no null checks. The dictionary is kept by
            // reference, so later changes by the caller show through PimSignonInfo.
            this.Exception = exception;
            this.SupportedAuthMethods = supportedAuthMethods;
            this.PimSignonInfo = pimSignonInfo;
        }

        /// <summary>
        /// the Exception property
        /// </summary>
        public Exception Exception
        {
            get;
            private set;
        }

        /// <summary>
        /// the authentication method property
        /// </summary>
        public string SupportedAuthMethods
        {
            get;
            private set;
        }

        /// <summary>
        /// the PIM Signon Info
        /// </summary>
        public Dictionary<string, string> PimSignonInfo
        {
            get;
            private set;
        }
    }
}
